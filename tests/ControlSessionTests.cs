/*
 * Drives ControlSession directly over a socket pair. Each test wraps one end of the pair in a
 * session with ID 41 and keeps the other end to read what the session writes back. Camera 9001
 * under device 9000 goes into the process-wide ObjectCenter, and media records go into
 * MediaCenter, so these singletons keep their state from one test to the next. Requests the
 * session hands on to StrgClientMan are read from Wire.Requests.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using CommonLib;
using CommonLib.Units;
using DllStrgClientMan;
using Xunit;

public class ControlSessionTests
{
    static byte[] CameraOid = { 0xC1, 0, 0, 0, 0, 0, 0, 0, 0, 1 };

    /// <summary>
    /// Session ID 41 is set by hand, so replies and handed-on requests can be matched against a
    /// fixed value.
    /// </summary>
    static ControlSession Session(out Wire wire)
    {
        Socket server;
        wire = Wire.Pair(out server);
        ControlSession session = new ControlSession(server);
        session.m_nSessID = 41;
        ObjectCenter.GetInstance().AddObject(new Camera { m_nUID = 9001, m_nParentPID = 9000, m_byteOID = CameraOid });
        ObjectCenter.GetInstance().AddObject(new Device { m_nUID = 9000 });
        Wire.Drain();
        return session;
    }

    [Fact]
    public void MediaCloseOfUnknownMediaIsAnsweredWithError()
    {
        Wire wire;
        ControlSession session = Session(out wire);

        // Media 777777 is not registered, so the session answers the client itself. The call still
        // returns 0, but the reply carries MEDIA_CLOSE_MEDIA_INFO_ERROR in both its header and its
        // XML result attribute, and nothing is handed on.
        Assert.Equal(0, session.Req_MediaClose(9001, 777777));
        Wire.Reply reply = wire.Read();
        Assert.Equal((int)RES_CODE.MEDIA_CLOSE_MEDIA_INFO_ERROR, reply.Res);
        Assert.Equal(41u, reply.SessionID);
        Assert.Contains("result=\"" + (int)RES_CODE.MEDIA_CLOSE_MEDIA_INFO_ERROR + "\"", reply.Xml);
        Assert.Empty(Wire.Requests);
        wire.Dispose();
    }

    [Fact]
    public void MediaCloseIsHandedToTheHostAndMarksTheMediaClosed()
    {
        Wire wire;
        ControlSession session = Session(out wire);
        // The close request built from this record takes its stream type from the record and its
        // OID from unit 9001.
        MediaReqData media = new MediaReqData { m_nMediaID = 5005, m_nSessID = 41, m_bMediaOpen = true, m_nStreamType = STREAM_TYPE.VIDEO };
        MediaCenter.GetInstance().AddMediaRequest(media);

        session.Req_MediaClose(9001, 5005);
        RequestObj req = Wire.NextRequest(41);
        Assert.Equal(REQ_TYPE.MEDIA_CLOSE, req.m_nCommand);
        Assert.Equal(41, req.m_lSessionID);
        MediaReq close = (MediaReq)req.m_lstData[0];
        Assert.Equal(5005u, close.m_nMediaID);
        Assert.Equal(CameraOid, close.m_aOID);
        Assert.Equal(STREAM_TYPE.VIDEO, close.m_nStreamType);
        Assert.Equal(MAN_TYPE.STRG_CLIENT_MAN, req.PeekLastManType());
        Assert.False(media.m_bMediaOpen);
        // Disposing the session removes media 5005, which was registered with session ID 41, from
        // MediaCenter.
        session.Dispose();
        Assert.Null(MediaCenter.GetInstance().GetMediaRequest(5005));
        wire.Dispose();
    }

    [Fact]
    public void MediaCloseOfUnknownOrNonCameraUnitSendsNothing()
    {
        Wire wire;
        ControlSession session = Session(out wire);

        // An unknown unit and a device both return -1. Unlike an unknown media ID, they draw
        // neither a reply nor a request.
        Assert.Equal(-1, session.Req_MediaClose(123456, 1));
        Assert.Equal(-1, session.Req_MediaClose(9000, 1));
        Assert.True(wire.Silent());
        Assert.Empty(Wire.Requests);
        wire.Dispose();
    }

    [Fact]
    public void RequestExHandsQueuedRequestsOnInOrder()
    {
        Wire wire;
        ControlSession session = Session(out wire);
        RequestObj first = new RequestObj { m_nSeqID = 1 }, second = new RequestObj { m_nSeqID = 2 }, third = new RequestObj { m_nSeqID = 3 };
        List<ushort> seen = new List<ushort>();
        StrgClientMan.GetInstance().RequestHandler = req =>
        {
            seen.Add(req.m_nSeqID);
            // A request queued while the queue drains waits for the drain, not for a new call.
            if (req == first)
                session.RequestEx(second);
            return 0;
        };
        try
        {
            Assert.Equal(0, session.RequestEx(first));
            Assert.Equal(new ushort[] { 1, 2 }, seen);
            session.RequestEx(third);
            Assert.Equal(new ushort[] { 1, 2, 3 }, seen);
        }
        finally
        {
            // Other tests read handed-on requests from Wire.Requests, so this collecting handler
            // has to be put back.
            StrgClientMan.GetInstance().RequestHandler = req => { Wire.Requests.Add(req); return 0; };
        }
        wire.Dispose();
    }

    [Fact]
    public void TalkUidsAreRemovedOneOccurrenceAtATime()
    {
        Wire wire;
        ControlSession session = Session(out wire);
        // The UID is kept once per add, so two deletes succeed and the third returns false.
        session.AddTalkUID(9001);
        session.AddTalkUID(9001);
        Assert.True(session.DeleteTalkUID(9001));
        Assert.True(session.DeleteTalkUID(9001));
        Assert.False(session.DeleteTalkUID(9001));
        wire.Dispose();
    }
}
