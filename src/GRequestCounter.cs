/*
 * Returns a request number that cycles from 0 to 999 under a lock; because it starts at 999, the
 * first read returns 0.
 */
namespace Telvovio.General.WcfService
{
  public class GRequestCounter : IGObject
  {
    #region Public Properties

    public int Counter
    {
      get
      {
        lock (m_coInstanceLock)
        {
          if ((++m_nCounter) > 999)
          {
            m_nCounter = 0;
          }
          return m_nCounter;
        }
      }
    }

    #endregion

    #region Private Variables

    private readonly object m_coInstanceLock = new object();
    private volatile int m_nCounter = 999;

    #endregion
  }
}
