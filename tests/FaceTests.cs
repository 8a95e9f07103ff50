using System.Linq;
using Xunit;

public class FaceTests
{
    // EyeBlinkLeft 0.9, EyeBlinkRight 0.1, JawOpen 0.3.
    static readonly float[] Face = new float[52].Select((_, i) => i == 0 ? 0.9f : i == 7 ? 0.1f : i == 17 ? 0.3f : 0).ToArray();
    static readonly string Line = "F " + string.Join(" ", Face) + "\n";

    [Fact]
    public void TheWeightsFollowTheFaceLinesAndCalibrationZeroesTheHeldFace()
    {
        using var r = new Run(null, Line);
        r.Until(() => r.dm.fcr.weights[17] > 0.2999f && r.dm.fcr.weights[0] > 0.8999f);
        Scene.Type(r.dm, "C");
        r.Seconds(6.1f);
        r.Until(() => r.dm.fcr.weights.All(w => w < 0.001f));
    }

    [Fact]
    public void SensitivityScalesAndTheDominantEyeLeadsBothBlinks()
    {
        using var r = new Run();
        Scene.Type(r.dm, "SetSensitivityFace 6");
        Scene.Type(r.dm, "SetDominantEye 1");
        for (int i = 0; i < 30; i++)
            r.dm.fcr.SetWeights(Face);
        Assert.Equal(0.6f, r.dm.fcr.weights[17], 3);
        Assert.Equal(1f, r.dm.fcr.weights[7], 3);
        Scene.Type(r.dm, "SetDominantEye 0");
        r.dm.fcr.SetWeights(Face);
        Assert.Equal(0.2f, r.dm.fcr.weights[7], 3);
    }
}
