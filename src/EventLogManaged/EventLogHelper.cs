/*
 * Writes event-log entries under a source named after the running executable, prefixing each
 * message with the local time and the executing assembly's version. The source name and the shared
 * EventLog are each built lazily, at most once, with double-checked locking on separate lock
 * objects. The log getter reads SourceName, so the name lock is taken while the log lock is held.
 * When writing, error 1502 and security exceptions are dropped silently, while other Win32 errors
 * are rethrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace EventLogManaged
{
   class EventLogHelper
   {
      internal static string s_sourceName;
      internal static object s_sourceNameLock = new object( );
      internal static object s_eventLogLock = new object(  );
      internal static EventLog s_eventLog;

      /// <summary>
      /// The first command-line argument is the path of the running executable, so only its file
      /// name is kept.
      /// </summary>
      internal static string GetProcessName( )
      {
         // Only the last extension is stripped, so "app.vshost.exe" becomes "app.vshost"; the
         // Replace in SourceName removes the ".vshost" left over.
         string processName = Path.GetFileNameWithoutExtension( Environment.GetCommandLineArgs()[0] );
         return processName;
      }

      internal static string SourceName
      {
         get
         {
            if ( s_sourceName == null )
            {
               Monitor.Enter(s_sourceNameLock);
               try
               {
                  // Checked again under the lock because another thread may have set the name
                  // while this one waited.
                  if ( s_sourceName == null )
                  {
                     // handle process shortnames w/ extensions (like vshost)
                     s_sourceName = GetProcessName().Replace( ".vshost", string.Empty );
                     // Returning inside the try still runs the finally block, so the lock is
                     // released.
                     return s_sourceName;
                  }
               }
               finally
               {
                  Monitor.Exit( s_sourceNameLock );
               }
            }

            return s_sourceName;
         }
      }
      internal static EventLog StandardEventLog
      {
         get
         {
            if ( s_eventLog == null )
            {
               Monitor.Enter(s_eventLogLock);
               try
               {
                  if ( s_eventLog == null )
                  {
                     // Published only once its Source is set, so no thread logs through it without one.
                     EventLog eventLog = new EventLog();
                     eventLog.Source = SourceName;
                     s_eventLog = eventLog;
                  }
               }
               finally
               {
                  Monitor.Exit( s_eventLogLock );
               }
            }

            return s_eventLog;
         }
      }

      #region Write

      internal static void WriteEntry( string message, EventLogEntryType type, EventId eventId )
      {
         // The enum value is passed on as its underlying integer id.
         WriteEntry(message, type, (int)eventId);
      }

      internal static void WriteEntry( string message, EventLogEntryType type, int eventId )
      {
         StringBuilder sb = null;

         Version version = null;
         version = Assembly.GetExecutingAssembly().GetName().Version;

         DateTime now = DateTime.Now;
         // The entry reads as the timestamp with version, a blank line, then the caller's message.
         sb = new StringBuilder( string.Format("{0} (version = {1})", now, version) );
         sb.Append(Environment.NewLine);
         sb.Append(Environment.NewLine);
         sb.Append(message);
         try
         {
            StandardEventLog.WriteEntry(sb.ToString(), (System.Diagnostics.EventLogEntryType)type, eventId);
         }
         catch ( Win32Exception e )
         {
            int error_SourceDoesNotExist = 1502;
            // Only this native code is ignored; any other Win32 failure still reaches the caller.
            if ( e.NativeErrorCode != error_SourceDoesNotExist ) throw;
         }
         catch (System.Security.SecurityException )
         {
         }
      }
      #endregion
   }
}
