/*
 * Reads and writes the update schedule kept as a Windows Task Scheduler task. Reading exports the
 * task as XML with schtasks.exe and maps its calendar trigger back to an interval, a weekday and a
 * time of day. Writing deletes the task and, unless the interval is Never, fills a template task
 * file with the new trigger, saves it to a temporary file and registers it by running
 * DUpdaterSch.exe, elevated on Vista and later. The public methods return a success flag and pass
 * any exception back through an out parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Xml;

namespace Lorbenia.Beldebex.DUpdater.Utils
{
   class WinTaskSchedulerUtil
   {
      public enum Interval
      {
         Never = 0,
         Daily = 1,
         Weekly = 2,
         Monthly = 3
      }

      /// <summary>
      /// Create and delete both go through this helper, which must sit next to the running
      /// executable.
      /// </summary>
      public static bool IsSchedulerUtilAvailable()
      {
         return File.Exists(getDUpdaterSchPath());
      }

      /// <summary>
      /// The defaults are Daily, today's weekday and the current time, and they stay when the XML
      /// has no matching element. On any failure, including a missing task, interval becomes Never
      /// and day and time keep their defaults.
      /// </summary>
      public static bool GetTaskInterval(out Interval interval, out DayOfWeek day, out TimeSpan time, out Exception exception)
      {
         exception = null;
         interval = Interval.Daily;
         day = DateTime.Now.DayOfWeek;
         time = DateTime.Now.TimeOfDay;

         try
         {
            // query task
            string taskXml = queryTask();

            // The task XML is parsed as an element fragment after removeBOM drops any text in
            // front of the first '<'.
            XmlTextReader xmlReader = new XmlTextReader(removeBOM(taskXml), XmlNodeType.Element, null);
            xmlReader.Normalization = true;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlReader);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            // Every element in the task schema lives in a default namespace, so XPath needs a
            // prefix bound to it.
            nsmgr.AddNamespace("task", taskNs);

            // obtain settings
            XmlNode node = xmlDoc.SelectSingleNode("/task:Task/task:Triggers/task:CalendarTrigger/task:StartBoundary", nsmgr);
            if (node != null)
            {
                // Reads back the sortable local form that setTaskXmlProperties writes. A boundary
                // with an offset or fractional seconds fails ParseExact, and the whole read then
                // reports failure.
                DateTime dt = DateTime.ParseExact(node.InnerText, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                dt = DateTime.SpecifyKind(dt, DateTimeKind.Local);
                day = dt.DayOfWeek;
                time = dt.TimeOfDay;
            }

            // The schedule checks run Daily, Weekly, Monthly in that order, so if several schedule
            // elements are present, the last one found wins.
            node = xmlDoc.SelectSingleNode("/task:Task/task:Triggers/task:CalendarTrigger/task:ScheduleByDay", nsmgr);
            if (node != null)
            {
               interval = Interval.Daily;
            }

            node = xmlDoc.SelectSingleNode("/task:Task/task:Triggers/task:CalendarTrigger/task:ScheduleByWeek", nsmgr);
            if (node != null)
            {
               interval = Interval.Weekly;
               XmlNode dow = node.SelectSingleNode("task:DaysOfWeek", nsmgr);
               if (dow != null && dow.HasChildNodes)
               {
                  // Only the first child of DaysOfWeek counts. Its element name, e.g. Friday,
                  // parses directly as a DayOfWeek, because the writer uses day.ToString() as the
                  // name.
                  day = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), dow.FirstChild.Name);
               }
            }

            node = xmlDoc.SelectSingleNode("/task:Task/task:Triggers/task:CalendarTrigger/task:ScheduleByMonthDayOfWeek", nsmgr);
            if (node != null)
            {
               interval = Interval.Monthly;
               XmlNode dow = node.SelectSingleNode("task:DaysOfWeek", nsmgr);
               if (dow != null && dow.HasChildNodes)
               {
                  day = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), dow.FirstChild.Name);
               }
            }

            node = xmlDoc.SelectSingleNode("/task:Task/task:Principals/task:Principal/task:UserId", nsmgr);
            if (node != null)
            {
                node.InnerText = WindowsIdentity.GetCurrent().User.Value;
            }

            return true;
         }
         catch (Exception x)
         {
            interval = Interval.Never;
            exception = x;
            return false;
         }
      }

      /// <summary>
      /// The old task is deleted first, so Never leaves no task at all. Exceptions can come only
      /// from building the XML or from creating the task.
      /// </summary>
      public static bool SetTaskInterval(Interval interval, DayOfWeek day, TimeSpan time, out Exception exception)
      {
         exception = null;

         try
         {
            deleteTask();

            if (interval != Interval.Never)
            {
               // udalost v task scheduleri
               string xmlPath = setTaskXmlProperties(interval, day, time);
               createTask(xmlPath);
            }

            return true;
         }
         catch (Exception x)
         {
            exception = x;
            return false;
         }
      }


      const string taskNs = @"http://schemas.microsoft.com/windows/2004/02/mit/task";



      private static void deleteTask()
      {
         string schOutput;
         // A failed delete raises nothing, so SetTaskInterval goes on to create the new task.
         if (!runDUpdaterSch("/DELETE", out schOutput))
         {
            if (string.IsNullOrWhiteSpace(schOutput))
               schOutput = "Run command 'delete' failed.";
         }
      }

      private static void createTask(string taskXmlPath)
      {
         string schOutput;
         // The path is quoted so that a path with spaces stays a single argument. A failure throws
         // either the text of the launch exception or the fallback message.
         if (!runDUpdaterSch(string.Format("/CREATE \"{0}\"", taskXmlPath), out schOutput))
         {
            if (string.IsNullOrWhiteSpace(schOutput))
               schOutput = "Run command 'create' failed.";
            throw new Exception(schOutput);
         }
      }

      private static string queryTask()
      {
         string query;
         // Looks the task up by its fixed name, and schtasks prints the task XML to standard
         // output.
         if (!runSchTasks(@"/QUERY /TN ""DUpdaterTask"" /XML", out query))
         {
            if (string.IsNullOrWhiteSpace(query))
               query = "Run command 'query' failed.";
            throw new Exception(query);
         }
                  
         return query;
      }

      /// <summary>
      /// With UseShellExecute on, which the runas verb needs, output can't be redirected. So output
      /// stays empty after a normal run and only the exit code decides success.
      /// </summary>
      private static bool runDUpdaterSch(string arguments, out string output)
      {
         try
         {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
               FileName = getDUpdaterSchPath(),
               UseShellExecute = true,
               CreateNoWindow = false,
               Arguments = arguments
            };

            if (Environment.OSVersion.Version.Major >= 6) // Vista or higher
            {
               // If the elevation prompt is declined, Start throws, and the catch returns false
               // with the exception text.
               startInfo.Verb = "runas";
            }

            using (Process process = new Process())
            {
               process.StartInfo = startInfo;
               process.Start();
            
               // Waits until the helper exits, however long the elevation prompt stays open; a
               // non-zero exit code is a failure.
               bool result = process.WaitForExit(System.Threading.Timeout.Infinite); 
               if (process.ExitCode != 0)
                  result = false;

               output = "";
               return result;
            }
         }
         catch (Exception x)
         {
            output = x.ToString();
            return false;
         }
      }

      private static bool runSchTasks(string arguments, out string output)
      {
         try
         {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
               FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"),
               RedirectStandardError = true,
               RedirectStandardOutput = true,
               UseShellExecute = false,
               CreateNoWindow = true,
               Arguments = arguments
            };

            using (Process process = new Process())
            {
               process.StartInfo = startInfo;

               process.Start();
               
               // Standard output is read first. Only if it is empty is standard error read and
               // returned as failure, whatever the exit code.
               output = process.StandardOutput.ReadToEnd();
               if (string.IsNullOrEmpty(output))
               {
                  output = process.StandardError.ReadToEnd();
                  return false;
               }

               return true;
            }
         }
         catch (Exception x)
         {
            output = x.ToString();
            return false;
         }
      }



      private static string getDUpdaterSchPath()
      {
         // Resolves the path from the folder of the process's main module, not from the current
         // directory.
         return Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "DUpdaterSch.exe");
      }

      /// <summary>
      /// Empties the template's CalendarTrigger and then appends StartBoundary, Enabled and one
      /// schedule element. It returns the path of the saved temporary file, or null for Never.
      /// </summary>
      private static string setTaskXmlProperties(Interval interval, DayOfWeek day, TimeSpan time)
      {
         if (interval == Interval.Never) return null;

         string tmpTaskFile = getTempTaskFilePath();
         string taskFilePath = getTemplateTaskFilePath();

         XmlDocument xmlDoc = new XmlDocument();
         xmlDoc.Load(taskFilePath);

         XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
         nsmgr.AddNamespace("task", taskNs);


         // delete all child nodes
         XmlNode triggerNode = xmlDoc.SelectSingleNode("/task:Task/task:Triggers/task:CalendarTrigger", nsmgr);

         // The children are copied to a list first because ChildNodes is live and shrinks as nodes
         // are removed.
         List<XmlNode> children = new List<XmlNode>();
         foreach (XmlNode node in triggerNode.ChildNodes)
         {
            children.Add(node);
         }
         foreach (XmlNode child in children)
         {
            triggerNode.RemoveChild(child);
         }

         // StartBoundary
         DateTime now = DateTime.Now;
         // The first run is the next time the clock reaches time. For example, at 14:00 a time of
         // 09:30 gives tomorrow at 09:30, while 18:00 gives today at 18:00. Seconds are dropped.
         if (now.TimeOfDay > time)
            now = now.AddDays(1);
         now = new DateTime(now.Year, now.Month, now.Day, time.Hours, time.Minutes, 0);
         XmlNode tmp = xmlDoc.CreateElement("StartBoundary", taskNs);
         tmp.InnerText = now.ToString("s");
         triggerNode.AppendChild(tmp);

         // Enabled
         tmp = xmlDoc.CreateElement("Enabled", taskNs);
         tmp.InnerText = "true";
         triggerNode.AppendChild(tmp);

         // trigger type
         if (interval == Interval.Daily)
         {
            XmlNode daylyNode = xmlDoc.CreateElement("DaysInterval", taskNs);
            daylyNode.InnerText = "1";
            XmlNode schDlyNode = xmlDoc.CreateElement("ScheduleByDay", taskNs);
            schDlyNode.AppendChild(daylyNode);
            triggerNode.AppendChild(schDlyNode);
         }
         else if (interval == Interval.Weekly)
         {
            XmlNode weekNode = xmlDoc.CreateElement("WeeksInterval", taskNs);
            weekNode.InnerText = "1";
            // The weekday itself becomes an element name, e.g. Monday, inside DaysOfWeek, and it
            // repeats every week.
            XmlNode dowNode = xmlDoc.CreateElement(day.ToString(), taskNs);
            XmlNode dowsNode = xmlDoc.CreateElement("DaysOfWeek", taskNs);
            dowsNode.AppendChild(dowNode);
            XmlNode schWkNode = xmlDoc.CreateElement("ScheduleByWeek", taskNs);
            schWkNode.AppendChild(weekNode);
            schWkNode.AppendChild(dowsNode);
            triggerNode.AppendChild(schWkNode);
         }
         else if (interval == Interval.Monthly)
         {
            XmlNode dowNode = xmlDoc.CreateElement(day.ToString(), taskNs);
            XmlNode dowsNode = xmlDoc.CreateElement("DaysOfWeek", taskNs);
            dowsNode.AppendChild(dowNode);
            // Week 1 makes the task run on the given weekday in the first week of each month, e.g.
            // the first Tuesday.
            XmlNode weekNode = xmlDoc.CreateElement("Week", taskNs);
            weekNode.InnerText = "1";
            XmlNode weeksNode = xmlDoc.CreateElement("Weeks", taskNs);
            weeksNode.AppendChild(weekNode);
            XmlNode schWkNode = xmlDoc.CreateElement("ScheduleByMonthDayOfWeek", taskNs);
            schWkNode.AppendChild(dowsNode);
            schWkNode.AppendChild(weeksNode);
            triggerNode.AppendChild(schWkNode);
         }

         xmlDoc.Save(tmpTaskFile);

         return tmpTaskFile;
      }

      private static string getTempTaskFilePath()
      {
         try
         {
            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorbenia", "DUpdater", "tmp");
            if (Directory.Exists(appDataDir))
            {
               try
               {
                  // A failed delete is ignored. The folder is then created only if it is missing,
                  // and if that throws, a new system temp file is used instead.
                  Directory.Delete(appDataDir, true);
               }
               catch { }
            }
            if (!Directory.Exists(appDataDir))
            {
               Directory.CreateDirectory(appDataDir);
            }
            return Path.Combine(appDataDir, "DUpdaterTask.xml");
         }
         catch
         {
            return Path.GetTempFileName();
         }
      }

      private static string getTemplateTaskFilePath()
      {         
         try
         {
             string path = null;
             Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
             if (key != null)
             {
                 // A missing registry value yields the C:\ProgramData\ default. If the path still
                 // can't be found, a new empty temp file comes back, XmlDocument.Load rejects it,
                 // and SetTaskInterval reports failure.
                 path = key.GetValue("Common AppData", "C:\\ProgramData\\").ToString();
                 key.Close();
             }

             if (string.IsNullOrWhiteSpace(path))
             {
                 path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
             }

             if (string.IsNullOrWhiteSpace(path))
                 throw new Exception("Unable to retrieve ProgramData path.");

             return Path.Combine(path, "Lorbenia", "DUpdater", "DUpdaterTask.xml");
         }
         catch
         {
            return Path.GetTempFileName();
         }
      }


      /// <summary>
      /// Toto je UTF-16LE (BOM) , XML reader/writer ale nepodporuje konverziu BOM(Byte Order Makr) :-)
      /// Ak je zabudovany BOM - odtranim - nepotrebuje sa v pamate
      /// </summary>
      /// <param name="input"></param>
      /// <returns></returns>
      private static string removeBOM(string input)
      {
         // Cuts everything before the first '<', such as a leading BOM. Input that starts with '<'
         // or has none is returned unchanged.
         int start = input.IndexOf('<');
         if (start > 0)
             input = input.Substring(start, input.Length - start);

         return input;
      }
   }
}
