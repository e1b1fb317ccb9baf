/*
 * A process-wide registry of media requests, reached through GetInstance. Every read and write of
 * the list locks the list itself, so additions by the host and look-ups from session threads don't
 * overlap. Look-ups by session return new lists, but the MediaReqData objects inside are shared,
 * which is why Bind locks each object separately.
 */
using System.Collections.Generic;
using System.Threading;

namespace DllStrgClientMan
{
    /// <summary>
    /// The open media requests. The host registers each stream it opens with AddMediaRequest.
    /// </summary>
    public class MediaCenter
    {
        /// <summary>
        /// This list is the monitor for all access to itself.
        /// </summary>
        protected List<MediaReqData> m_lstMediaReq = new List<MediaReqData>();

        private static MediaCenter m_Instance = new MediaCenter();

        public static MediaCenter GetInstance()
        {
            return m_Instance;
        }

        public void AddMediaRequest(MediaReqData ReqData)
        {
            Monitor.Enter(m_lstMediaReq);
            m_lstMediaReq.Add(ReqData);
            Monitor.Exit(m_lstMediaReq);
        }

        public MediaReqData GetMediaRequest(uint nMediaID)
        {
            Monitor.Enter(m_lstMediaReq);
            // Find returns the first request with that id, or null when none has it.
            MediaReqData ReqData = m_lstMediaReq.Find(r => r.m_nMediaID == nMediaID);
            Monitor.Exit(m_lstMediaReq);
            return ReqData;
        }

        public List<MediaReqData> GetMediaRequestListWithSessID(uint nSessID)
        {
            Monitor.Enter(m_lstMediaReq);
            // FindAll returns a new list, possibly empty, so callers can iterate it after the lock
            // is released.
            List<MediaReqData> lstReturn = m_lstMediaReq.FindAll(r => r.m_nSessID == nSessID);
            Monitor.Exit(m_lstMediaReq);
            return lstReturn;
        }

        public void DeleteMediaRequestListWithSessID(uint nSessID)
        {
            Monitor.Enter(m_lstMediaReq);
            // Removes every request of the session in one step.
            m_lstMediaReq.RemoveAll(r => r.m_nSessID == nSessID);
            Monitor.Exit(m_lstMediaReq);
        }

        /// <summary>
        /// Raises each media request's maximum byte rate to its measured rate where that is higher.
        /// </summary>
        public void CalibrateBandWidth()
        {
            Monitor.Enter(m_lstMediaReq);
            foreach (MediaReqData ReqData in m_lstMediaReq)
            {
                // This only ever raises the maximum. With a maximum of 1000 and a sent rate of
                // 1500, the maximum becomes 1500; a sent rate of 800 leaves it at 1000.
                if (ReqData.nSentByteRate > ReqData.nMaxByteRate)
                    ReqData.nMaxByteRate = ReqData.nSentByteRate;
            }
            Monitor.Exit(m_lstMediaReq);
        }
    }
}
