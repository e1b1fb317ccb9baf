/*
 * Tests a running StrgClientMan over loopback. Each test opens a control connection with
 * Host.Connect and a media connection bound to that control session, then checks which requests
 * reach the shared Wire.Requests queue and under which session ID. Bind must come before any media
 * packet, because it waits until the server lists the media session. Talk sends talk start (0) or
 * stop (1) on the control connection. Audio sends media fragments; the assertions show flags 1, 0
 * and 2 as first, middle and last, and 3 as a whole message.
 */
using System;
using System.Text;
using System.Threading;
using CommonLib;
using DllStrgClientMan;
using Xunit;

/// <summary>
/// Media connections bound to a control connection, over loopback to the started StrgClientMan.
/// </summary>
public class MediaTests
{
    /// <summary>
    /// A media connection whose first packet binds it to control session nSessID; returns once
    /// the server has bound it.
    /// </summary>
    static Wire Bind(uint nSessID, STREAM_TYPE nType, out MediaSession session)
    {
        // The media connection goes to the media port, not the control port used by Host.Connect.
        Wire media = new Wire(Host.MediaPort);
        // The bind body is the control session ID followed by the stream type, packed by Host.Bin.
        byte[] aBind = Wire.Vnp((ushort)VNP_PACKET_TYPE.MEDIA_BIND, Host.Bin((int)nSessID, (int)nType));
        media.Stream.Write(aBind, 0, aBind.Length);
        session = null;
        // The server sends no bind reply, so this polls its session table up to 100 times at 50
        // ms, about five seconds, until the session appears.
        for (int i = 0; i < 100 && session == null; i++)
        {
            Thread.Sleep(50);
            session = (MediaSession)StrgClientMan.GetInstance().GetSessionWithParentSessID(nSessID, nType);
        }
        Assert.NotNull(session);
        return media;
    }

    /// <summary>
    /// The MEDIA body is a zero byte, the OID (Host.CameraOid unless given), the flags byte, six
    /// zero bytes, the sequence number, the data length and the ASCII data.
    /// </summary>
    static void Audio(Wire media, byte nFlags, ushort nSeq, string strData, byte[] aOid = null)
    {
        byte[] aData = Encoding.ASCII.GetBytes(strData);
        byte[] aPacket = Wire.Vnp((ushort)VNP_PACKET_TYPE.MEDIA, Host.Bin((byte)0, aOid ?? Host.CameraOid, nFlags, new byte[6], nSeq, aData.Length, aData));
        media.Stream.Write(aPacket, 0, aPacket.Length);
    }

    static void Talk(Wire control, int nStart)
    {
        // A binary command (bXml false) with sequence ID 9; the body is a zero byte, the camera
        // OID and nStart.
        control.Send(VNP_CMD.MEDIA_TALK_CONTROL, 9, Host.Bin((byte)0, Host.CameraOid, nStart), false);
    }

    /// <summary>
    /// No talk request from the media session within half a second: the audio sent was dropped.
    /// </summary>
    static void AssertNoTalk(MediaSession session)
    {
        RequestObj req;
        // Each TryTake waits only until the 500 ms deadline; Math.Max keeps the timeout from going
        // negative. Requests from other sessions are taken off the queue and ignored.
        DateTime tEnd = DateTime.Now.AddMilliseconds(500);
        while (Wire.Requests.TryTake(out req, Math.Max(0, (int)(tEnd - DateTime.Now).TotalMilliseconds)))
            Assert.NotEqual((ushort)session.m_nSessID, req.m_lSessionID);
    }

    [Fact]
    public void TalkAudioWithMediaHeaderIsHandedOnWhenTheLastPacketArrives()
    {
        uint nSessID;
        MediaSession session;
        using (Wire control = Host.Connect(out nSessID))
        using (Wire media = Bind(nSessID, STREAM_TYPE.TALK, out session))
        {
            Talk(control, 0);
            // The talk start command is handed on under the control session, not the media
            // session.
            Assert.Equal(MEDIA_CONTROL.TALK_START, ((MediaTalkCtrl)Wire.NextRequest(nSessID).m_lstData[0]).m_nControl);

            // Three fragments, sequences 1 to 3, flags first, middle and last, should be joined as
            // "abc" + "def" + "gh".
            Audio(media, 1, 1, "abc");
            Audio(media, 0, 2, "def");
            Audio(media, 2, 3, "gh");
            RequestObj req = Wire.NextRequest(session.m_nSessID);
            Assert.Equal(REQ_TYPE.control_talk, req.m_nCommand);
            MediaTalkCtrl talk = (MediaTalkCtrl)req.m_lstData[0];
            Assert.Equal(101u, talk.m_nUID);
            Assert.Equal("abcdefgh", Encoding.ASCII.GetString(talk.m_btFrameData));
        }
    }

    [Fact]
    public void TalkAudioWithMediaHeader2IsHandedOnToTheListedUnits()
    {
        uint nSessID;
        MediaSession session;
        using (Wire control = Host.Connect(out nSessID))
        using (Wire media = Bind(nSessID, STREAM_TYPE.TALK, out session))
        {
            Talk(control, 0);
            // Consumes the talk start request so the next request for the media session is the
            // audio.
            Wire.NextRequest(nSessID);

            // A 2048-byte UID block: 101 and 102 fill the first two four-byte slots, and the count
            // 2 follows the block, then flag 3 for a whole message.
            byte[] aUIDs = new byte[2048];
            BitConverter.GetBytes(101).CopyTo(aUIDs, 0);
            BitConverter.GetBytes(102).CopyTo(aUIDs, 4);
            byte[] aPacket = Wire.Vnp((ushort)VNP_PACKET_TYPE.MEDIA2, Host.Bin((byte)0, aUIDs, 2, (byte)3, new byte[6], (ushort)1, 4, Encoding.ASCII.GetBytes("talk")));
            media.Stream.Write(aPacket, 0, aPacket.Length);

            MediaMultiTalkCtrl talk = (MediaMultiTalkCtrl)Wire.NextRequest(session.m_nSessID).m_lstData[0];
            Assert.Equal(new uint[] { 101, 102 }, talk.m_lstUID);
            Assert.Equal("talk", Encoding.ASCII.GetString(talk.m_btFrameData));
        }
    }

    [Fact]
    public void AudioOutsideTalkOrAfterASequenceGapIsDropped()
    {
        uint nSessID;
        MediaSession session;
        using (Wire control = Host.Connect(out nSessID))
        using (Wire media = Bind(nSessID, STREAM_TYPE.TALK, out session))
        {
            // Sent before any talk start, so no request should reach the host.
            Audio(media, 3, 1, "before");
            AssertNoTalk(session);
            Talk(control, 0);
            Wire.NextRequest(nSessID);

            // Sequence 3 arrives while 2 is expected and is dropped, but the message stays open.
            // Sequence 2 then closes it as "one" + "two".
            Audio(media, 1, 1, "one");
            Audio(media, 0, 3, "gap");
            Audio(media, 2, 2, "two");
            Assert.Equal("onetwo", Encoding.ASCII.GetString(((MediaTalkCtrl)Wire.NextRequest(session.m_nSessID).m_lstData[0]).m_btFrameData));

            // A message for an OID that names no unit is dropped, without an exception.
            System.IO.TextWriter error = Console.Error;
            // Console.Error is captured to see if the server logs an exception. The finally block
            // restores it so later tests write to the real stream.
            System.IO.StringWriter log = new System.IO.StringWriter();
            Console.SetError(log);
            try
            {
                Audio(media, 3, 1, "nobody", Host.Oid(0xEE));
                AssertNoTalk(session);
            }
            finally
            {
                Console.SetError(error);
            }
            // The unknown OID must be handled without a NullReferenceException reaching the error
            // log.
            Assert.DoesNotContain("NullReferenceException", log.ToString());

            // After talk stop, audio is dropped again. A new talk start accepts a single-packet
            // message, even though sequence 1 was used before.
            Talk(control, 1);
            Assert.Equal(MEDIA_CONTROL.TALK_STOP, ((MediaTalkCtrl)Wire.NextRequest(nSessID).m_lstData[0]).m_nControl);
            Audio(media, 3, 1, "after");
            AssertNoTalk(session);
            Talk(control, 0);
            Wire.NextRequest(nSessID);
            Audio(media, 3, 1, "last");
            Assert.Equal("last", Encoding.ASCII.GetString(((MediaTalkCtrl)Wire.NextRequest(session.m_nSessID).m_lstData[0]).m_btFrameData));
        }
    }

    [Fact]
    public void ClosingTheControlConnectionStopsTalkDeletesMediaAndClosesMedia()
    {
        uint nSessID;
        MediaSession session;
        // Not in a using block, because the test closes it partway through.
        Wire control = Host.Connect(out nSessID);
        // Media request 800 for the video stream must be registered before binding, so binding can
        // link the session into it.
        MediaCenter.GetInstance().AddMediaRequest(new MediaReqData { m_nMediaID = 800, m_nSessID = nSessID, m_nStreamType = STREAM_TYPE.VIDEO });
        using (Wire media = Bind(nSessID, STREAM_TYPE.VIDEO, out session))
        {
            Assert.Same(session, MediaCenter.GetInstance().GetMediaRequest(800).m_MediaSess);
            Talk(control, 0);
            Wire.NextRequest(nSessID);

            // Closing control must stop talk, remove media request 800 and close the media
            // connection; the next three assertions check each.
            control.Dispose();
            RequestObj req = Wire.NextRequest(nSessID);
            Assert.Equal(REQ_TYPE.MEDIA_CONTROL, req.m_nCommand);
            Assert.Equal(MEDIA_CONTROL.TALK_STOP, ((MediaTalkCtrl)req.m_lstData[0]).m_nControl);
            Assert.True(media.Closed());
            Assert.Null(MediaCenter.GetInstance().GetMediaRequest(800));
        }
    }

    [Fact]
    public void ClosingTheMediaConnectionUnlinksItAndClosesControl()
    {
        uint nSessID;
        MediaSession session;
        using (Wire control = Host.Connect(out nSessID))
        {
            MediaReqData video = new MediaReqData { m_nMediaID = 801, m_nSessID = nSessID, m_nStreamType = STREAM_TYPE.VIDEO };
            MediaCenter.GetInstance().AddMediaRequest(video);
            // Disposed explicitly below, so it is not in a using block.
            Wire media = Bind(nSessID, STREAM_TYPE.VIDEO, out session);
            Assert.Same(session, video.m_MediaSess);

            // Closing the media side must close the control connection and clear the request's
            // link to the session.
            media.Dispose();
            Assert.True(control.Closed());
            Assert.Null(video.m_MediaSess);
        }
    }
}
