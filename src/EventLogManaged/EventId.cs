namespace EventLogManaged
{
   // Event ids for EventLogHelper.WriteEntry, written to the log as their int value.
   enum EventId
   {
      Unspecified = 0
   }
}
