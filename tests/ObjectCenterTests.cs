/*
 * Builds an ObjectCenter from a device, a camera, a video and alarm units linked by parent UIDs.
 * It checks lookups by OID, UID, parent UID, activation index and camera profile index, and what
 * happens when a UID is added twice.
 */
using CommonLib.Units;
using DllStrgClientMan;
using Xunit;

public class ObjectCenterTests
{
    /// <summary>
    /// A 10-byte OID whose first byte differs per unit; byte 8 is always 2, which is the profile
    /// index the video lookup reads.
    /// </summary>
    static byte[] Oid(byte b) { byte[] a = new byte[10]; a[0] = b; a[8] = 2; return a; }

    [Fact]
    public void LooksUpUnitsByOidUidParentAndIndex()
    {
        ObjectCenter center = new ObjectCenter();
        Device device = new Device { m_nUID = 1, m_byteOID = Oid(1) };
        Camera camera = new Camera { m_nUID = 2, m_nParentPID = 1, m_byteOID = Oid(2), m_nActivationIndex = 7 };
        Video video = new Video { m_nUID = 3, m_nParentPID = 2, m_byteOID = Oid(3) };
        AlarmIn alarmIn = new AlarmIn { m_nUID = 4, m_nParentPID = 1, m_byteOID = Oid(4) };
        AlarmOut alarmOut = new AlarmOut { m_nUID = 5, m_nParentPID = 1, m_byteOID = Oid(5) };
        foreach (Unit unit in new Unit[] { device, camera, video, alarmIn, alarmOut })
            center.AddObject(unit);

        Assert.Same(device, center.GetObject(Oid(1)));
        Assert.Same(camera, center.GetObject(Oid(2)));
        Assert.Same(video, center.GetObject(Oid(3)));
        Assert.Same(alarmIn, center.GetObject(Oid(4)));
        Assert.Same(alarmOut, center.GetObject(Oid(5)));
        Assert.Null(center.GetObject(Oid(9)));
        Assert.Same(alarmOut, center.GetObject(5u));
        // Children of UID 1 are returned in the order they were added.
        Assert.Equal(new Unit[] { camera, alarmIn, alarmOut }, center.GetObjectsWithParentUID(1));
        Assert.Same(camera, center.GetObjectFromActivationIndex(7));
        Assert.Null(center.GetObjectFromActivationIndex(8));

        // The profile index is byte 8 of the video's OID.
        Assert.Equal(3u, center.GetVideoUIDWithCameraProfileIndex(2, 2));
        // Index 1 matches no video's OID byte 8, and the lookup returns 2, the camera's own UID.
        Assert.Equal(2u, center.GetVideoUIDWithCameraProfileIndex(2, 1));

        // A second unit with UID 2 and a new OID replaces the first, and the old OID no longer
        // resolves.
        center.AddObject(new Camera { m_nUID = 2, m_byteOID = Oid(6) });
        Assert.Null(center.GetObject(Oid(2)));
    }
}
