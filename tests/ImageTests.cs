/*
 * Checks the panorama and PTZ preset image commands. Each test points a registry value at a fresh
 * temp folder of image files, sends the command over a control connection and splits the reply in
 * two. The first part is the XML root element. The second is the image bytes at the end of the
 * body, whose count is the root's size attribute. The tests check which file is picked, that old
 * panoramas are pruned, and what comes back for a missing file or folder.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using DllStrgClientMan;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Panorama and PTZ preset images, from the folders named in the registry (file-backed under Mono).
/// </summary>
public class ImageTests
{
    /// <summary>
    /// The image folders are set as the values "PanoramaPath" and "PTZ Path" under this key.
    /// </summary>
    const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Quavilor\VSS\IV";

    static string NewFolder()
    {
        // A GUID in the name gives each test its own empty folder.
        string strFolder = Path.Combine(Path.GetTempPath(), "img" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(strFolder);
        return strFolder;
    }

    /// <summary>
    /// The reply's XML root and the image bytes after it.
    /// </summary>
    static XElement Request(VNP_CMD nCmd, byte[] aBody, out byte[] aImage)
    {
        uint nSessID;
        using (Wire wire = Host.Connect(out nSessID))
        {
            wire.Send(nCmd, 3, aBody, false);
            Wire.Reply reply = wire.Read();
            Assert.Equal((ushort)nCmd, reply.Command);
            Assert.Equal(3, reply.SeqID);
            string strText = reply.Xml;
            // The root is taken as everything up to and including the first "/>", so it has to be
            // self-closing.
            XElement xml = XElement.Parse(strText.Substring(0, strText.IndexOf("/>") + 2));
            int nSize = (int)xml.Attribute("size");
            aImage = new byte[nSize];
            // The image is taken from the end of the body. For "bitmap 31", size is 9, so the last
            // 9 bytes are copied.
            Array.Copy(reply.Body, reply.Body.Length - nSize, aImage, 0, nSize);
            return xml;
        }
    }

    [Fact]
    public void NewestPanoramaIsSentAndTheFolderKeepsThirty()
    {
        string strFolder = NewFolder();
        // Thirty-two panoramas are written with consecutive numeric names ending "_1.bmp". The
        // extra file ending "_x.bmp" has the highest number but is not taken as a panorama.
        for (int i = 0; i < 32; i++)
            File.WriteAllText(Path.Combine(strFolder, (20261214120000 + i) + "_1.bmp"), "bitmap " + i);
        File.WriteAllText(Path.Combine(strFolder, "99999999999999_x.bmp"), "not a panorama");
        Registry.SetValue(Key, "PanoramaPath", strFolder);

        byte[] aImage;
        XElement xml = Request(VNP_CMD.PANORAMA_IMAGE, new byte[0], out aImage);
        Assert.Equal("20261214120031_1.bmp", (string)xml.Attribute("name"));
        Assert.Equal("bitmap 31", Encoding.ASCII.GetString(aImage));
        // The 31 remaining files are the 30 newest panoramas plus the "_x" file. Files 0 and 1 are
        // removed, and file 2 is kept.
        Assert.Equal(31, Directory.GetFiles(strFolder).Length);
        Assert.False(File.Exists(Path.Combine(strFolder, "20261214120001_1.bmp")));
        Assert.True(File.Exists(Path.Combine(strFolder, "20261214120002_1.bmp")));

        // More than 100 panoramas at once are still read and pruned.
        for (int i = 100; i < 200; i++)
            File.WriteAllText(Path.Combine(strFolder, (20261214120000 + i) + "_1.bmp"), "bitmap " + i);
        // The folder now holds 130 panoramas. The newest one, file 199, is sent, and pruning again
        // leaves 30 panoramas plus the "_x" file.
        xml = Request(VNP_CMD.PANORAMA_IMAGE, new byte[0], out aImage);
        Assert.Equal("20261214120199_1.bmp", (string)xml.Attribute("name"));
        Assert.Equal(31, Directory.GetFiles(strFolder).Length);
    }

    [Fact]
    public void PresetJpegIsSent()
    {
        string strFolder = NewFolder();
        Directory.CreateDirectory(Path.Combine(strFolder, "5"));
        File.WriteAllText(Path.Combine(strFolder, "5", "000000000001_08_120000.jpg"), "preset 8");
        File.WriteAllText(Path.Combine(strFolder, "5", "000000000001_07_120000.jpg"), "preset 7");
        Registry.SetValue(Key, "PTZ Path", strFolder);

        byte[] aImage;
        // The first value selects subfolder "5". The second value picks the file whose second
        // underscore-separated field is 07, not the 08 file beside it.
        XElement xml = Request(VNP_CMD.PTZ_IMAGE, Host.Bin(5, 7), out aImage);
        Assert.Equal("000000000001_07_120000.jpg", (string)xml.Attribute("name"));
        Assert.Equal("preset 7", Encoding.ASCII.GetString(aImage));

        // No file exists for preset 9, so the reply carries no image bytes.
        Request(VNP_CMD.PTZ_IMAGE, Host.Bin(5, 9), out aImage);
        Assert.Empty(aImage);
    }

    [Fact]
    public void MissingFolderGivesSizeZero()
    {
        Registry.SetValue(Key, "PanoramaPath", Path.Combine(Path.GetTempPath(), "no-such-folder"));
        byte[] aImage;
        XElement xml = Request(VNP_CMD.PANORAMA_IMAGE, new byte[0], out aImage);
        Assert.Equal("0", (string)xml.Attribute("size"));
        Assert.Empty(aImage);
    }
}
