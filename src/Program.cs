/*
 * Entry point of a Windows service executable that, depending on its command line, runs the
 * wireless information service or registers or removes it. With no arguments a single
 * WirelessInfoService instance is handed to ServiceBase.Run. "/install" creates the event log
 * source and registers this executable as a service, and "/uninstall" removes the service and then
 * the event source. Exceptions from the run, install and uninstall steps are logged and not
 * rethrown, so the process ends normally.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;


namespace Wireless_Settings.WSET_Info
{
	static class Program
    {
        #region プロパティ
        // Service name
        private const string SERVICE_NAME = "WSET_Info_Service";
        private const string SERVICE_DISPNAME = "WSET Info Service";
        private const string SERVICE_DESCRIPTION = "ワイヤレスLANの設定にて、ワイヤレスLAN状態の取得 および 設定を行います。";
        #endregion

        #region static void Main(string[] args)
        /*!
        @brief  WSET_Info_Service Main
        @note   Main
        @param  [In]	args	Start parameter
        @retval	なし
        */
        static void Main(string[] args)
        {
            LogOut.Enter();

            // No arguments runs the service, exactly one argument selects install or uninstall,
            // and two or more arguments do nothing.
            switch (args.Length)
            {
                case 0:
                    RunServiceProcess();
                    break;

				case 1:
					// The match is exact and case-sensitive, so "/Install" or "-install" falls
					// into the do-nothing branch.
					if (args[0] == "/install")
					{
						InstallService();
					}
					else if (args[0] == "/uninstall")
					{
						UninstallService();
					}
					else
					{
						// The early return skips the final LogOut.Leave, so it is called here to
						// keep the enter and leave calls paired.
						LogOut.Leave();
						return;
					}
					break;

                default:
                    LogOut.Leave();
                    return;
            }

            LogOut.Leave();
        }
        #endregion

        #region static void RunServiceProcess()
        /*!
        @brief  WSET_Info_Service プロセスの開始
        @note   サービスプロセスの開始
        @param	なし
        @retval	なし
        */
        static void RunServiceProcess()
        {
            LogOut.Enter();

            try
            {
                // Loading Services
                // メモ：同じプロセス上に複数のプロセスが存在する場合は、
                //       下に列挙子化することができます
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new WirelessInfoService()
                };

                // スタートサービスの登録
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception ex)
            {
                LogOut.Error("Exception : {0}", ex);
            }

            LogOut.Leave();
        }
        #endregion

        #region static void InstallService()
        /*!
        @brief  WSET_Info_Service のインストール
        @note   インストール処理
        @param	なし
        @retval	なし
        */
        static void InstallService()
        {
            // ログ出力
			LogOut.Enter();

			if (!EventLog.SourceExists(WirelessServiceUtil.SOURCE_NAME))
			{
				// An empty log name makes the source write to the Application log, and the source
				// is created before the service is registered.
				EventLog.CreateEventSource(WirelessServiceUtil.SOURCE_NAME, "");
			}

            // サービスの登録
            try
            {
                // プロセスのアセンブリを取得
                Assembly assm = Assembly.GetExecutingAssembly();
                // The location of the running assembly becomes the service binary path.
                string path = assm.Location;

                // サービスの状態取得
                if (WirelessServiceUtil.ServiceState.RET_SERVICE_NOTING == WirelessServiceUtil.ServiceCheck(SERVICE_NAME))
                {
                    WirelessServiceUtil.ServiceInstall(path, SERVICE_NAME, SERVICE_DISPNAME, SERVICE_DESCRIPTION, true, true);
                }
            }
            catch (Exception ex)
            {
				LogOut.Error("Exception : {0}", ex);
            }

            // ログ出力
			LogOut.Leave();
        }
        #endregion

        #region static void UninstallService()
        /*!
        @brief  WSET_Info_Service のアンインストール
        @note   アンインストール処理
        @param	なし
        @retval	なし
        */
        static void UninstallService()
        {
			LogOut.Enter();

			// サービスの削除
            try
            {
                // サービスの削除
                WirelessServiceUtil.ServiceUninstall(SERVICE_NAME);
            }
            catch (Exception ex)
            {
                LogOut.Error("Exception : {0}", ex);
            }

			// The event source is removed even when the service removal above threw.
			if (EventLog.SourceExists(WirelessServiceUtil.SOURCE_NAME))
			{
				EventLog.DeleteEventSource(WirelessServiceUtil.SOURCE_NAME);
			}

			// ログ出力
			LogOut.Leave();
        }
        #endregion

    }
}
