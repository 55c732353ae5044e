namespace BioAssemblyBot.Core
{
   using System.Threading;

   /// <summary>
   /// Provides mutual exclusion to a resource and guarantees that access succeeds
   /// in the same order that the lock is requested.
   /// </summary>
   public sealed class QueuedLock
   {
      #region Fields

      /// <summary>
      /// The object to lock.
      /// </summary>
      private readonly object padLock;

      /// <summary>
      /// Number of requests for the lock.
      /// </summary>
      private volatile int waitCount;

      /// <summary>
      /// The request number that is currently allowed to hold the lock.
      /// </summary>
      private volatile int currentWaitCount = 1;
      #endregion

      /// <summary>
      /// Initialises a new instance of the <see cref="QueuedLock"/> class.
      /// </summary>
      public QueuedLock()
      {
         this.padLock = new object();
      }

      #region Methods

      /// <summary>
      /// Enters the queued lock.
      /// </summary>
      public void Enter()
      {
         // Each caller takes a ticket before it takes the monitor, so entries are granted in
         // ticket order rather than in the order they acquire the monitor.
         int id = Interlocked.Increment(ref this.waitCount);
         Monitor.Enter(this.padLock);

         while (true)
         {
            // Only the holder of the current ticket proceeds; everyone else waits and checks again
            // after each pulse.
            if (id == Thread.VolatileRead(ref this.currentWaitCount))
            {
               break;
            }

            // Wait releases the monitor while blocked and takes it back before the next check.
            Monitor.Wait(this.padLock);
         }
      }

      /// <summary>
      /// Exits the queued lock.
      /// </summary>
      public void Exit()
      {
         // Must be called by the thread that entered, since Monitor.Exit throws otherwise.
         // Advancing the ticket before PulseAll lets the woken waiters see the new turn.
         Interlocked.Increment(ref this.currentWaitCount);
         // All waiters are woken because only one of them holds the next ticket, and Pulse could
         // wake the wrong one.
         Monitor.PulseAll(this.padLock);
         Monitor.Exit(this.padLock);
      }
      #endregion
   }
}
