/*
 * Runs shell commands for the service code and reads their output. RunLinuxCmd feeds one command
 * line to bash and returns its standard output. QuoteShellArg turns a value into one literal
 * argument for such a line. GetCpuType runs arch through RunLinuxCmd and maps the answer to a
 * short name that Service uses to pick an installer archive.
 */
using NLog;
using System;
using System.Diagnostics;

namespace FtpWebdavUtility.Common
{
    public class Utils
    {
        /// <summary>
        /// Log
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// linux shell 内容
        /// </summary>
        public static string RunLinuxCmd(string cmd)
        {
            // Failures inside the command do not surface here: only stdout is captured, and an
            // exception while starting or talking to bash is logged and yields an empty result.
            string errMsg = string.Empty;
            string strRslt = string.Empty;

            try
            {
                Process p = new Process();
                // bash gets no arguments and reads the command from its standard input, so the
                // text is interpreted by bash itself, with pipes, $(...) and quoting.
                p.StartInfo = new ProcessStartInfo("/bin/bash", "");
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.Start();
                p.StandardInput.WriteLine(cmd);
                // Closing stdin ends bash's input, so bash exits after the one command instead of
                // waiting for more.
                p.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a command with large output
                // cannot block on a full pipe while this waits for it to exit.
                strRslt = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                p.Close();
                p.Dispose();
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                logger.Error(errMsg);
            }

            return strRslt;
        }

        /// <summary>
        /// shell 参数引用
        /// </summary>
        public static string QuoteShellArg(string value)
        {
            // Each ' becomes '\'' (close quote, escaped quote, reopen): O'Brien gives
            // 'O'\''Brien', and null gives ''.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        public static string GetCpuType()
        {
            string cpuType = "unknown";
            try
            {
                string strRslt = RunLinuxCmd("arch");
                logger.Debug(strRslt);

                // arch output ends with a newline, so Contains is used rather than equality; for
                // example, "aarch64\n" gives "arm", and an unlisted answer stays "unknown".
                if (strRslt.Contains("x86_64"))
                {
                    cpuType = "x86_64";
                }else if (strRslt.Contains("aarch64"))
                {
                    cpuType = "arm";
                }else if (strRslt.Contains("mips64"))
                {
                    cpuType = "mips";
                }else if (strRslt.Contains("i386") || strRslt.Contains("i486") || strRslt.Contains("i686"))
                {
                    cpuType = "x86";
                }
                else
                {
                    cpuType = "unknown";
                }

                logger.Info("CPU type is " + cpuType);
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
            }

            return cpuType;
        }
    }
}
