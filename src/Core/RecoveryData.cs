/*
 * Tracks a stream's recovery state and a retry time that starts at 250 ms and doubles up to a cap
 * of 128000 ms; ResetRecovery returns both to their starting values.
 */
namespace Dranetia.Phoenix.UI.Tucson.Core
{
   public class RecoveryData
   {
      public RecoveryData()
      {
         StreamRecoveryState = StreamRecoveryState.None;
         RecoveryTime = STARTING_RECOVERY_TIME_MS;
      }

      public StreamRecoveryState StreamRecoveryState { get; set; }

      public double RecoveryTime { get; private set; }

      /// <summary>
      /// Doubling 64000 reaches the cap exactly and returns true; the next call would give 256000,
      /// so the time is clamped to 128000 and false is returned.
      /// </summary>
      public bool TryIncreaseRecoveryTime()
      {
         var doubled = RecoveryTime * 2;
         if ( doubled > MAX_RECOVERY_TIME_MS)
         {
            RecoveryTime = MAX_RECOVERY_TIME_MS;
            return false;
         }

         RecoveryTime = doubled;
         return true;
      }

      public void ResetRecovery()
      {
         RecoveryTime = STARTING_RECOVERY_TIME_MS;
         StreamRecoveryState = StreamRecoveryState.None;
      }

      private const uint MAX_RECOVERY_TIME_MS = 128000U;
      private const uint STARTING_RECOVERY_TIME_MS = 250;
   }
}
