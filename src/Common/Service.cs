/*
 * Starts, stops and reports on two kinds of file-sharing service. FTP runs inside this process: a
 * service collection is built from MainEntity settings, a provider resolves the FTP host, and the
 * collection, provider, host and a running flag are kept in static fields that StartService,
 * StopService and both GetServiceStatus overloads share. WebDAV runs outside the process:
 * InstallWebdavService unpacks a server archive chosen by CPU type, writes its YAML config and a
 * systemd unit, and starts it through bash commands from Utils. GetServiceStatus reads systemctl
 * output to report on it. Each public method returns an error message, empty on success, instead
 * of throwing.
 */
using FtpWebdavUtility.Models;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FtpWebdavUtility.Common
{
    /// <summary>
    /// 服务
    /// </summary>
    public class Service
    {
        /// <summary>
        /// Log
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 当前绝对路径
        /// </summary>
        public static string currentDir = AppContext.BaseDirectory;
        /// <summary>
        /// 安装程序绝对路径
        /// </summary>
        public static string installerPath = System.IO.Path.Combine(currentDir, "Installer");


        /// <summary>
        /// Shared by every start, stop and status method; each start replaces all three, and
        /// StartService disposes the previous provider before building its replacement.
        /// </summary>
        public static ServiceCollection services = null;
        public static ServiceProvider serviceProvider = null;
        public static IFtpServerHost ftpServerHost = null;

        /// <summary>
        /// True only between a start whose listener reported ready and the next stop; the host can
        /// be non-null while this is false, so running checks test both.
        /// </summary>
        private static bool _isRunning = false;

        /// <summary>
        /// FTP安装
        /// </summary>
        /// <returns>
        /// Error Message
        /// </returns>
        public async static Task<string> InstallFtpService(MainEntity ServiceSettings, AuthenticationEntity AuthSettings)
        {
            string errMsg = string.Empty;

            try
            {
                logger.Info("InstallFtpService start!");

                logger.Info("InstallFtpService task run!");
                // The collection, provider and host go into the static fields, so StopService and
                // GetServiceStatus see a server started here.
                services = new ServiceCollection();
                // The FTP root is the configured folder, and the DotNet file system serves files
                // from it.
                services.Configure<DotNetFileSystemOptions>(opt => opt
                            .RootPath = ServiceSettings.FolderPath);

                // TestMembershipProvider checks user name and password; anonymous authentication
                // is only enabled when login is not required.
                services.AddFtpServer(builder =>
                            {
                                builder.UseDotNetFileSystem();
                                if (!ServiceSettings.IsCheckedAuth)
                                    builder.EnableAnonymousAuthentication();
                            }).AddSingleton<IMembershipProvider, TestMembershipProvider>();

                // Address and port are set by two Configure calls on the same options type; both
                // delegates run when the options are resolved, so each sets its own property.
                services.Configure<FtpServerOptions>(opt => opt
                        .ServerAddress = ServiceSettings.IpAddress
                );
                services.Configure<FtpServerOptions>(opt => opt
                        .Port = ServiceSettings.PortNo);

                // The provider is kept, not disposed, so the host it owns keeps running.
                serviceProvider = services.BuildServiceProvider();
                // GetRequiredService throws if no host was registered, and the catch below turns
                // that into the returned message.
                ftpServerHost = serviceProvider.GetRequiredService<IFtpServerHost>();
                await ftpServerHost.StartAsync(CancellationToken.None);
                // A listener that could not bind (e.g. the port is in use) leaves the server not
                // ready, which is reported as a failed start.
                if (!serviceProvider.GetRequiredService<IFtpServer>().Ready)
                {
                    throw new Exception("服务启动失败");
                }
                // Set only after the Ready check, so after a failed start StopService and the
                // status methods treat the server as stopped.
                _isRunning = true;
            }
            catch (Exception ex)
            {
                // Only the message reaches the caller and the log.
                errMsg = ex.Message;
                logger.Error("InstallFtpService error: " + ex.Message);
            }
            finally
            {
                logger.Info("InstallFtpService end!");
            }

            return errMsg;
        }

        /// <summary>
        /// Webdav安装
        /// </summary>
        /// <returns>
        /// Error Message
        /// </returns>
        public static string InstallWebdavService(MainEntity ServiceSettings, AuthenticationEntity AuthSettings)
        {
            // Holds only exceptions raised in this process; a shell command that fails writes to
            // its own stderr, which RunLinuxCmd does not capture, so such a failure leaves this
            // empty.
            string errMsg = string.Empty;
            string strRslt = string.Empty;

            try
            {
                strRslt = Utils.RunLinuxCmd("sudo -i");
                logger.Info(strRslt);

                // The argument is single-quoted so spaces or quotes in the install path cannot
                // split the command. The install path is handed to the user running the program, so
                // it can write the Temp folder below without being opened to every user.
                strRslt = Utils.RunLinuxCmd("sudo chown -R \"$(id -u)\" " + Utils.QuoteShellArg(currentDir));

                logger.Debug("Install WebDav Start.");

                // Files are first written to this folder, which the program can write after the
                // chown above, and are then copied into system locations with sudo.
                string templateDir = System.IO.Path.Combine(currentDir, "Temp");
                if (!System.IO.Directory.Exists(templateDir))
                {
                    System.IO.Directory.CreateDirectory(templateDir);
                }

                // When the directory already exists, mkdir without -p prints an error, but no
                // exception is raised here, so a reinstall continues.
                strRslt = Utils.RunLinuxCmd("sudo mkdir /data");
                logger.Info(strRslt);
                strRslt = Utils.RunLinuxCmd("sudo mkdir /data/webdav-app");
                logger.Info(strRslt);
                // The parent stays listable by others, while the app folder, created with sudo and
                // about to hold the private key, is limited to its owner.
                strRslt = Utils.RunLinuxCmd("sudo chmod 755 /data");
                logger.Info(strRslt);
                strRslt = Utils.RunLinuxCmd("sudo chmod 700 -R /data/webdav-app");
                logger.Info(strRslt);

                //copy cert to /data/webdav-app
                string key_path = Path.Combine(installerPath, "certificate/cert.key");
                logger.Debug("key_path: " + key_path);
                string pem_path = Path.Combine(installerPath, "certificate/cert.pem");
                logger.Debug("pem_path: " + pem_path);

                strRslt = Utils.RunLinuxCmd("sudo cp " + Utils.QuoteShellArg(key_path) + " /data/webdav-app/");
                logger.Info(strRslt);
                strRslt = Utils.RunLinuxCmd("sudo cp " + Utils.QuoteShellArg(pem_path) + " /data/webdav-app/");
                logger.Info(strRslt);

                //copy Installer
                string cpu_type = Utils.GetCpuType();
                string installerFilePath = System.IO.Path.Combine(installerPath, "linux-amd64-webdav.tar.gz");
                // The arch result picks the archive: "aarch64" becomes "arm" and selects
                // linux-arm64-webdav.tar.gz, while "x86_64", "unknown" and any other value get the
                // amd64 archive.
                switch (cpu_type)
                {
                    case "x86_64":
                        installerFilePath = System.IO.Path.Combine(installerPath, "linux-amd64-webdav.tar.gz");
                        break;
                    case "arm":
                        installerFilePath = System.IO.Path.Combine(installerPath, "linux-arm64-webdav.tar.gz");
                        break;
                    case "mips":
                        installerFilePath = System.IO.Path.Combine(installerPath, "linux-mips64-webdav.tar.gz");
                        break;
                    case "x86":
                        installerFilePath = System.IO.Path.Combine(installerPath, "linux-386-webdav.tar.gz");
                        break;
                    default:
                        installerFilePath = System.IO.Path.Combine(installerPath, "linux-amd64-webdav.tar.gz");
                        break;
                }
                logger.Debug(strRslt);
                logger.Debug("InstallerFileFullpath: " + installerFilePath);
                // The unit written below starts /data/webdav-app/webdav, which this extraction has
                // to provide.
                strRslt = Utils.RunLinuxCmd("sudo tar -xvzf " + Utils.QuoteShellArg(installerFilePath) + " -C /data/webdav-app/");
                logger.Info(strRslt);

                //create config.yaml
                // Values are written into the YAML unquoted, so a folder path, user name or
                // password containing a colon, hash or leading special character changes how the
                // file parses.
                string installer_text = $"address: {ServiceSettings.IpAddress}\n" +
                                $"port: {ServiceSettings.PortNo}\n" +
                                (ServiceSettings.IsCheckedAuth ? "auth: true\n" : "auth: false\n") +
                                (ServiceSettings.WebdavCheck ? "tls: true\n" : "tls: false\n");
                if (ServiceSettings.WebdavCheck)
                {
                    installer_text += "cert: /data/webdav-app/cert.pem\nkey: /data/webdav-app/cert.key\n";
                }
                installer_text += "scope: " + ServiceSettings.FolderPath + "\n" +
                                "modify: true\n" +
                                "rules: []\n";
                // With login required, one user entry is written, limited to the same folder as
                // the server scope.
                if (ServiceSettings.IsCheckedAuth)
                {
                    installer_text += "users:\n  - username: " + AuthSettings.UserName +
                    "\n    password: " + AuthSettings.Password +
                    "\n    scope: " + ServiceSettings.FolderPath + "\n";
                }
                // WriteAllText replaces any config left by an earlier install, so each run writes
                // a fresh file.
                System.IO.File.WriteAllText(templateDir + "/config.yaml", installer_text);
                strRslt = Utils.RunLinuxCmd("sudo cp " + Utils.QuoteShellArg(templateDir + "/config.yaml") + " /data/webdav-app/");

                //create systemd start file
                string systemd_text = "[Unit]\n" +
                                  "Description=WebDAV server\n" +
                                  "After=network.target\n" +
                                  "[Service]\n" +
                                  "Type =simple\n" +
                                  "User =root\n" +
                                  "ExecStart =/data/webdav-app/webdav --config /data/webdav-app/config.yaml\n" +
                                  "Restart =on-failure\n" +
                                  "[Install]\n" +
                                  "WantedBy =multi-user.target\n";
                // The unit runs the server as root with the config path on its command line, has
                // systemd restart it when it exits with a failure, and starts at boot once enabled
                // for multi-user.target.
                System.IO.File.WriteAllText(templateDir + "/webdav.service", systemd_text);
                // Copied into the system unit directory, where the systemctl calls below find it
                // by the name webdav.
                strRslt = Utils.RunLinuxCmd("sudo cp " + Utils.QuoteShellArg(templateDir + "/webdav.service") + " /usr/lib/systemd/system/");

                //restart systemd
                strRslt = Utils.RunLinuxCmd("sudo systemctl daemon-reload");
                logger.Info(strRslt);
                // Enable follows daemon-reload so that systemd has already read the new or changed
                // unit; enabling makes it start at boot.
                strRslt = Utils.RunLinuxCmd("sudo systemctl enable webdav");
                logger.Info(strRslt);
                // Restart rather than start, so a server that is already running rereads the new
                // config.
                strRslt = Utils.RunLinuxCmd("sudo systemctl restart webdav");
                logger.Info(strRslt);
                // The status text is only logged; success is not judged from it here.
                strRslt = Utils.RunLinuxCmd("sudo systemctl status webdav");
                logger.Info("status: " + strRslt);
            }
            catch (Exception ex)
            {
                // A failure partway leaves the earlier steps in place; nothing is undone.
                errMsg = ex.Message;
            }
            finally
            {
                logger.Info("Install WebDav finish.");
                // The completion message shows only when installation did not throw.
                if (string.IsNullOrEmpty(errMsg))
                    FtpWebdavUtility.Tools.ShowMessageHelper.ShowMessage("提示", "安装完成");
            }

            return errMsg;
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        public async static Task<string> StopService(MainEntity ServiceSettings)
        {
            logger.Info("StopService");
            string errMsg = string.Empty;

            try
            {
                // Stopping when nothing runs is not an error: the method then returns an empty
                // message and still logs success.
                if (ftpServerHost != null && _isRunning)
                {
                    await ftpServerHost.StopAsync(CancellationToken.None);
                    // The provider and host stay in the static fields after a stop; the next
                    // StartService disposes the provider before building a new one.
                    _isRunning = false;
                }

                logger.Info("FTP Server stopped successfully.");
            }
            catch (UnauthorizedAccessException e)
            {
                errMsg = e.Message;
                logger.Error("Error stopping FTP Server: " + errMsg);
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;

                logger.Error("An error occurred: " + errMsg);
            }

            return errMsg;
        }

        /// <summary>
        /// 开启服务
        /// </summary>
        public async static Task<string> StartService(MainEntity ServiceSettings, string operation = "start")
        {
            logger.Info("StartService");
            string errMsg = string.Empty;

            // InstallType 0 and 1 run the same steps, and both start the embedded FTP server; any
            // other value does nothing and returns an empty message.
            if (ServiceSettings.InstallType == 0)
            {
                try
                {
                    // The address must be non-empty and the folder must exist; otherwise the start
                    // fails with the config-error message.
                    if (String.IsNullOrEmpty(ServiceSettings.IpAddress) ||
                    !Path.Exists(ServiceSettings.FolderPath) ||
                    String.IsNullOrEmpty(ServiceSettings.PortNo.ToString())
                    )
                    {
                        errMsg = "配置有误";
                        throw new Exception(errMsg);
                    }

                    // Any operation other than "restart" is a plain start.
                    if (operation == "restart")
                    {
                        logger.Debug("Restart service");
                        if (ftpServerHost != null && _isRunning)
                        {
                            logger.Debug("Restart service: Firstly stop service");
                            await ftpServerHost.StopAsync(CancellationToken.None);
                            _isRunning = false;
                        }


                        ftpServerHost = null;
                        // Disposing the provider also disposes the disposable singletons it
                        // created, such as the stopped host, and clearing the fields lets the
                        // running check below pass so a fresh host is built.
                        serviceProvider?.Dispose();
                        serviceProvider = null;
                        services = null;

                        logger.Debug("Restart service: Stop service finish");
                    }

                    logger.Debug("Start service");
                    // A plain start while the server runs fails instead of building a second host
                    // on the same settings.
                    if (ftpServerHost != null && _isRunning)
                    {
                        throw new Exception("服务正在运行中");
                    }

                    // A host left by an earlier start, stopped or failed, is released before a new one
                    // is built.
                    serviceProvider?.Dispose();
                    // Each start builds a new collection, so settings changed since the last start
                    // take effect.
                    services = new ServiceCollection();
                    services.Configure<DotNetFileSystemOptions>(opt => opt.RootPath = ServiceSettings.FolderPath);

                    // A no-login setup registers NoPasswordAnonymousMembershipProvider in place of
                    // TestMembershipProvider, together with anonymous authentication.
                    if (ServiceSettings.IsCheckedAuth)
                    {
                        services.AddFtpServer(builder => builder.UseDotNetFileSystem())
                        .AddSingleton<IMembershipProvider, TestMembershipProvider>();
                    }
                    else
                    {
                        services.AddFtpServer(builder => builder.UseDotNetFileSystem().EnableAnonymousAuthentication())
                        .AddSingleton<IMembershipProvider, NoPasswordAnonymousMembershipProvider>();
                    }

                    services.Configure<FtpServerOptions>(opt => opt
                            .ServerAddress = ServiceSettings.IpAddress);
                    services.Configure<FtpServerOptions>(opt => opt
                            .Port = ServiceSettings.PortNo);

                    // The provider is kept in a static field instead of disposed, so the host it
                    // owns stays alive until the next start or restart disposes it.
                    serviceProvider = services.BuildServiceProvider();
                    ftpServerHost = serviceProvider.GetRequiredService<IFtpServerHost>();
                    await ftpServerHost.StartAsync(CancellationToken.None);
                    if (!serviceProvider.GetRequiredService<IFtpServer>().Ready)
                    {
                        throw new Exception("服务启动失败");
                    }
                    // Set only after the listener is ready; if StartAsync throws or the listener could
                    // not bind (e.g. the port is in use), the new host stays in ftpServerHost with
                    // _isRunning false, so a later start replaces it.
                    _isRunning = true;
                }
                catch (Exception ex)
                {
                    errMsg = ex.Message;
                    logger.Error(errMsg);
                }
                finally
                {
                    logger.Info("StartService Finish");
                }
            }
            else if (ServiceSettings.InstallType == 1)
            {
                try
                {
                    // This branch repeats the InstallType 0 steps: validate, optionally tear down
                    // for a restart, refuse a duplicate start, then build and start a new host.
                    if (String.IsNullOrEmpty(ServiceSettings.IpAddress) ||
                    !Path.Exists(ServiceSettings.FolderPath) ||
                    String.IsNullOrEmpty(ServiceSettings.PortNo.ToString())
                    )
                    {
                        errMsg = "配置有误";
                        throw new Exception(errMsg);
                    }

                    if (operation == "restart")
                    {
                        logger.Debug("Restart service");
                        if (ftpServerHost != null && _isRunning)
                        {
                            logger.Debug("Restart service: Firstly stop service");
                            await ftpServerHost.StopAsync(CancellationToken.None);
                            _isRunning = false;
                        }


                        ftpServerHost = null;
                        serviceProvider?.Dispose();
                        serviceProvider = null;
                        services = null;

                        logger.Debug("Restart service: Stop service finish");
                    }

                    logger.Debug("Start service");
                    if (ftpServerHost != null && _isRunning)
                    {
                        throw new Exception("服务正在运行中");
                    }

                    // A host left by an earlier start, stopped or failed, is released before a new one
                    // is built.
                    serviceProvider?.Dispose();
                    services = new ServiceCollection();
                    services.Configure<DotNetFileSystemOptions>(opt => opt.RootPath = ServiceSettings.FolderPath);

                    if (ServiceSettings.IsCheckedAuth)
                    {
                        services.AddFtpServer(builder => builder.UseDotNetFileSystem())
                        .AddSingleton<IMembershipProvider, TestMembershipProvider>();
                    }
                    else
                    {
                        services.AddFtpServer(builder => builder.UseDotNetFileSystem().EnableAnonymousAuthentication())
                        .AddSingleton<IMembershipProvider, NoPasswordAnonymousMembershipProvider>();
                    }

                    services.Configure<FtpServerOptions>(opt => opt
                            .ServerAddress = ServiceSettings.IpAddress);
                    services.Configure<FtpServerOptions>(opt => opt
                            .Port = ServiceSettings.PortNo);

                    serviceProvider = services.BuildServiceProvider();
                    ftpServerHost = serviceProvider.GetRequiredService<IFtpServerHost>();
                    await ftpServerHost.StartAsync(CancellationToken.None);
                    if (!serviceProvider.GetRequiredService<IFtpServer>().Ready)
                    {
                        throw new Exception("服务启动失败");
                    }
                    // As in the first branch, this is set only once the listener reports ready.
                    _isRunning = true;
                }
                catch (Exception ex)
                {
                    errMsg = ex.Message;
                    logger.Error(errMsg);
                }
                finally
                {
                    logger.Info("StartService Finish");
                }
            }

            // Empty when the start succeeded, and also when InstallType matched neither branch.
            return errMsg;
        }

        /// <summary>
        /// Get Service Status
        /// </summary>
        public static (string, string) GetServiceStatus(MainEntity ServiceSettings)
        {
            logger.Info("GetServiceStatus");
            string errMsg = string.Empty;
            // Stays "Unknown" when the systemctl output matches none of the three Active states
            // checked below.
            string ServiceStatus = "Unknown";

            try
            {
                string bashCommand = string.Empty;
                if (ServiceSettings.InstallType == 0)
                {
                    // The FTP type runs the embedded server, so its in-process state is reported.
                    return (errMsg, ftpServerHost != null && _isRunning ? "Running" : "Stopped");
                }
                else if (ServiceSettings.InstallType == 1)
                {
                    bashCommand = "sudo systemctl status webdav.service";
                }

                // For an InstallType other than 0 or 1 the command is empty, so bash runs nothing,
                // the output is empty and the status stays "Unknown".
                string strRslt = Utils.RunLinuxCmd(bashCommand);
                logger.Debug(strRslt);
                // The states are matched as substrings of the systemctl text; for example, a line
                // "Active: active (running) since ..." gives "Running".
                if (strRslt.Contains("Active: active (running)"))
                {
                    ServiceStatus = "Running";
                }
                else if (strRslt.Contains("Active: inactive (dead)"))
                {
                    ServiceStatus = "Stopped";
                }
                else if (strRslt.Contains("Active: failed"))
                {
                    ServiceStatus = "Faild";
                }

            }
            catch (Exception ex)
            {
                // Only the message is returned, and the status keeps whatever value it had
                // reached.
                errMsg = ex.Message;
            }
            finally
            {
                logger.Info("GetServiceStatus Finish");
            }

            return (errMsg, ServiceStatus);
        }

        /// <summary>
        /// Reports only the embedded FTP server from the same two fields as the other overload, but
        /// with Chinese status text instead of "Running" and "Stopped".
        /// </summary>
        public static (string, string) GetServiceStatus()
        {
            logger.Info("GetServiceStatus");
            string errMsg = string.Empty;
            string ServiceStatus = string.Empty;

            try
            {
                if (ftpServerHost != null && _isRunning)
                {
                    ServiceStatus = "正在运行";
                }
                else
                {
                    ServiceStatus = "停止";
                }
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }

            logger.Info("GetServiceStatus finish");

            return (errMsg, ServiceStatus);
        }
    }
}
