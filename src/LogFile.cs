/*
 * Appends timestamped error or run entries to one text file per day. The folder sits under the web
 * application root when an HttpContext is present, and under the Windows Forms startup folder
 * otherwise. Each method builds its whole entry first, creates the folder if it is missing, then
 * calls File.AppendAllText, which creates the day's file on the first write. No state is kept
 * between calls.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Web;

namespace ZALLEVIO.Database
{
    /// <summary>
    /// 用于记录异常的基本属性
    /// </summary>
    class LogFile
    {
        /// <summary>
        /// 保存异常信息
        /// </summary>
        /// <param name="ex"> 异常信息 </param>
        public static void AddErrorLog(Exception ex)
        {

            // The TargetSite and Source values come from the exception. TargetSite is null for an
            // exception that was never thrown, and then the line stays empty.
            StringBuilder strBuilder = new StringBuilder();
            //错误时间
            strBuilder.Append("错误时间：").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            //错误消息
            strBuilder.Append("错误消息：").AppendLine(ex.Message);
            //错误Source
            strBuilder.Append("错误源头：").AppendLine(ex.Source);
            //错误目标
            strBuilder.Append("错误方法：").AppendLine(ex.TargetSite?.ToString());
            //堆栈的跟踪
            strBuilder.Append("堆栈跟踪：").AppendLine(ex.StackTrace);
            // The row of asterisks plus a blank line separates entries in the shared file.
            strBuilder.AppendLine("************************************************************************************************************************************");
            strBuilder.AppendLine();
            //判断是否为WinFrom程序或 WEB程序
            string path = string.Empty;
            // HttpContext.Current is set only on a thread serving an ASP.NET request. Other
            // threads in a web application fall through to Application.StartupPath.
            if (HttpContext.Current != null)
            {
                path = HttpContext.Current.Server.MapPath("~/") + "ErrorLog";
            }
            else
            {
                path = Application.StartupPath + "\\ErrorLog";
            }
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The name comes from the local date (yyyy-MM-dd.txt), so entries move to a new file
            // at local midnight.
            string fileName = path + @"\" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            // Any IO exception here propagates to the caller, including out of the catch blocks in
            // DBHelperSqlServer.
            File.AppendAllText(fileName, strBuilder.ToString());
        }

        /// <summary>
        /// 保存异常信息
        /// </summary>
        /// <param name="message"> 异常信息 </param>
        public static void AddErrorLog(string message)
        {
            StringBuilder strBuilder = new StringBuilder();
            //错误时间
            strBuilder.Append("错误时间：").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            //错误消息
            strBuilder.Append("错误消息：").AppendLine(message);
            strBuilder.AppendLine("************************************************************************************************************************************");
            strBuilder.AppendLine();
            //判断是否为WinFrom程序或 WEB程序
            string path = string.Empty;
            if (HttpContext.Current != null)
            {
                path = HttpContext.Current.Server.MapPath("~/") + "ErrorLog";
            }
            else
            {
                path = Application.StartupPath + "\\ErrorLog";
            }
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // Windows accepts '/' as well as '\', so this overload and the exception overload
            // write to the same daily file.
            string fileName = path + @"/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            File.AppendAllText(fileName, strBuilder.ToString());
        }

        /// <summary>
        /// 记录运行日志
        /// </summary>
        /// <param name="message"> 运行信息 </param>
        public static void AddRunLog(string message)
        {
            // Run entries go to a sibling RunLog folder, kept apart from ErrorLog.
            StringBuilder strBuilder = new StringBuilder();
            //记录时间
            strBuilder.Append("记录时间：").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            //运行信息
            strBuilder.Append("运行信息：").AppendLine(message);
            strBuilder.AppendLine("************************************************************************************************************************************");
            strBuilder.AppendLine();
            //判断是否为WinFrom程序或 WEB程序
            string path = string.Empty;
            if (HttpContext.Current != null)
            {
                path = HttpContext.Current.Server.MapPath("~/") + "RunLog";
            }
            else
            {
                path = Application.StartupPath + "\\RunLog";
            }
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string fileName = path + @"/" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            File.AppendAllText(fileName, strBuilder.ToString());
        }

    }


}
