/*
 * Checks MediaReqData's sent-byte rate smoothing and band width level rules, and how
 * MediaCenter.CalibrateBandWidth adjusts a registered media's maximum rate.
 */
using DllStrgClientMan;
using Xunit;

public class MediaReqDataTests
{
    [Fact]
    public void SentByteRateWeighsTheCurrentSecondsSlot()
    {
        MediaReqData req = new MediaReqData();
        req.SumSentByteCount(14000);
        // Five one-second slots weighted 1, 2, 3, 4, 4 over 14: one slot of 14000 gives 1000 a weight.
        Assert.Contains(req.nSentByteRate, new[] { 1000, 2000, 3000, 4000 });
    }

    [Fact]
    public void BandWidthLevelKeepsAtLeastOneAndWeighsRepeats()
    {
        MediaReqData req = new MediaReqData();
        // Zero is clamped up to a level of 1.
        req.nBandWidthLevel = 0;
        Assert.Equal(1, req.nBandWidthLevel);

        req.nBandWidthLevel = 3;
        req.nBandWidthLevel = 3;
        Assert.Equal(1, req.nBandWidthLevelWeight);
        Assert.Equal(3, req.nBandWidthLevelPre);
        for (int i = 0; i < 10; i++)
            req.nBandWidthLevel = 3;
        // Twelve repeats of level 3 bring the weight to 5.
        Assert.Equal(5, req.nBandWidthLevelWeight);

        req.nBandWidthLevel = 4;
        // A different level resets the weight to 1.
        Assert.Equal(1, req.nBandWidthLevelWeight);
    }

    [Fact]
    public void CalibrateBandWidthRaisesOnlyALowerMaximumToTheMeasuredRate()
    {
        MediaReqData req = new MediaReqData { m_nMediaID = 901 };
        req.SumSentByteCount(14000);
        MediaCenter.GetInstance().AddMediaRequest(req);
        // The maximum starts below the measured rate, so calibration raises it to match that rate.
        MediaCenter.GetInstance().CalibrateBandWidth();
        Assert.Equal(req.nSentByteRate, req.nMaxByteRate);

        req.nMaxByteRate = 1000000;
        // A maximum already above the measured rate is left unchanged.
        MediaCenter.GetInstance().CalibrateBandWidth();
        Assert.Equal(1000000, req.nMaxByteRate);
    }
}
