/*
 * Exposes a job's path and index fields, and looks up one of its batches by name.
 */
namespace GALRANIA.Interfaces {
   public interface ICbJob {
      string JobPath { get; }
      ICbIndexField[] IndexFields { get; }
      ICbBatch GetBatch(string batchName);
   }
}
