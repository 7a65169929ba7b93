/*
 * Adapts IJob to ICbJob. IndexFields builds a new wrapped array on every read, and GetBatch wraps
 * the named batch on each call.
 */
using Kofax.Eclipse.Base;

namespace GALRANIA.Interfaces
{
  internal class CbJob: ICbJob
  {
    private readonly IJob m_Job;

    public string JobPath { get { return m_Job.JobPath; } }

    public ICbIndexField[] IndexFields { get { return CbIndexField.IndexFields(m_Job.IndexFields); } }
    public int BatchCount { get { return m_Job.BatchCount; } }

    public ICbBatch GetBatch(string batchName)
    {
      return new CbBatch(m_Job.GetBatch(batchName));
    }

    #region Interface Methods

    internal CbJob(IJob job)
    {
      m_Job = job;
    }

    #endregion
  }
}
