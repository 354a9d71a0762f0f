namespace EventLogManaged
{
   // Each value is that of System.Diagnostics.EventLogEntryType, which WriteEntry casts it to.
   enum EventLogEntryType
   {
      Error = 1,
      Warning = 2,
      Information = 4
   }
}
