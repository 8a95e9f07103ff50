using System;
using System.IO;
using Dollars;
using UnityEngine;
using Xunit;

public class StartupTests
{
    [Fact]
    public void NotValidJsonGivesTheDefaultsAndTheTrial()
    {
        using var r = new Run("{ not json");
        Assert.Equal(2, r.dm.ipSettings.mode);
        Assert.True(r.dm.imageupper.enabled && !r.dm.imageJump.enabled && !r.dm.imagestand.enabled);
        Assert.True(r.dm.FaceViewer.activeSelf && r.dm.imagefacecapstop.enabled && !r.dm.imagefacecap.enabled);
        Assert.Same(r.dm.transparentShader, r.dm.solution.ma._maskShader);
        Assert.True(r.dm.trial && r.dm.trialTextTitle.enabled && r.dm.trialTextCountDown.enabled && !r.dm.licenceText.enabled);
    }

    [Fact]
    public void SavedValuesAreShownAndOutOfRangeIdsReset()
    {
        WebCamTexture.devices = new[] { "camera" };
        using var r = new Run("{\"ip\":\"127.0.0.1\",\"port\":39539,\"mode\":1,\"facecap\":0,\"background\":1,\"camID\":1,\"resoID\":9}");
        WebCamTexture.devices = new string[0];
        Assert.True(r.dm.imagestand.enabled && !r.dm.imageupper.enabled);
        Assert.True(!r.dm.FaceViewer.activeSelf && r.dm.imagefacecap.enabled && !r.dm.graph.blenshapes);
        Assert.Same(r.dm.maskShader, r.dm.solution.ma._maskShader);
        Assert.Contains("\"camID\": 0", File.ReadAllText(r.dir + "/settings.json"));
        Assert.Contains("\"resoID\": 0", File.ReadAllText(r.dir + "/settings.json"));
    }

    [Fact]
    public void AValidSessionShowsTheLicence()
    {
        Session.valid = "true";
        using (var r = new Run())
            Assert.Equal(Run.Text("fullversion"), r.dm.licenceText.text);
        Session.valid = "true";
        Session.ext1 = "2027-01-01";
        using (var r = new Run())
        {
            Assert.Equal("Dollars NVIS\nexp. 2027-01-01", r.dm.licenceText.text);
            Assert.True(!r.dm.trial && r.dm.licenceText.enabled && !r.dm.trialTextTitle.enabled);
        }
    }

    [Fact]
    public void ChangeFlatModeCyclesFromTheSavedMode()
    {
        using var r = new Run("{\"ip\":\"127.0.0.1\",\"port\":39539,\"mode\":1}");
        Scene.Type(r.dm, "ChangeFlatMode");
        Assert.True(r.dm.imageupper.enabled && !r.dm.imagestand.enabled);
        Assert.Contains("\"mode\": 2", File.ReadAllText(r.dir + "/settings.json"));
        Scene.Type(r.dm, "ChangeFlatMode");
        Assert.True(r.dm.imageJump.enabled && !r.dm.imageupper.enabled);
        Assert.Contains("\"mode\": 0", File.ReadAllText(r.dir + "/settings.json"));
    }

    [Fact]
    public void ToggleFaceCapSwitchesTheGraphAndSenders()
    {
        using var r = new Run();
        Scene.Type(r.dm, "ToggleFaceCap");
        Assert.True(!r.dm.FaceViewer.activeSelf && !r.dm.graph.blenshapes && r.dm.imagefacecap.enabled && !r.dm.imagefacecapstop.enabled);
        Assert.False(r.dm.externalMotionSender.facecap || r.dm.senderVAM.facecap || r.dm.senderBlender.facecap || r.dm.mopsender.facecap || r.dm.iclonesender.facecap);
        Assert.False(r.dm.solution.resetCalibration);
        Assert.Contains("\"facecap\": 0", File.ReadAllText(r.dir + "/settings.json"));
        Scene.Type(r.dm, "ToggleFaceCap");
        Assert.True(r.dm.FaceViewer.activeSelf && r.dm.graph.blenshapes && r.dm.senderVAM.facecap && r.dm.imagefacecapstop.enabled);
    }

    [Fact]
    public void ToleranceAndBackgroundControls()
    {
        using var r = new Run();
        Scene.Type(r.dm, "UpdateTolerance 2");
        Assert.Equal(0.98f, r.dm.solution.minDetectionConfidence);
        Assert.Equal(0.98f, r.dm.solution.minTrackingConfidence);
        Scene.Type(r.dm, "UpdateTolerance 7");
        Assert.Equal(0.6f, r.dm.solution.minDetectionConfidence);
        Scene.Type(r.dm, "ChangeBackground true");
        Assert.Equal(0f, r.dm.TopImage.color.a);
        Scene.Type(r.dm, "ChangeBackground false");
        Assert.Equal(0.8f, r.dm.SideImage.color.b);
    }

    [Fact]
    public void GoToHelpOpensTheAddressAndLogoutForgetsTheSignIn()
    {
        using var r = new Run();
        var output = new StringWriter();
        Console.SetOut(output);
        Scene.Type(r.dm, "GoToHelp");
        Assert.Contains("Open " + Run.Text("helpurl"), output.ToString());
        r.Write("prefs.txt", "valid=true\nlanguage=en\n");
        Scene.Type(r.dm, "Logout");
        Assert.Equal("language=en", File.ReadAllText(r.dir + "/prefs.txt").Trim());
        Assert.True(Application.quitting);
    }

    [Fact]
    public void CalibrationCountsDownThenClears()
    {
        using var r = new Run();
        Input.keysDown.Add(KeyCode.C);
        r.Seconds(1.1f);
        Assert.Equal(Run.Text("calibrationready", new() { ["sec"] = 4 }), r.dm.CalibrationText.text);
        r.Seconds(5);
        Assert.Equal(Run.Text("calibrationdone"), r.dm.CalibrationText.text);
        r.Seconds(2.1f);
        Assert.Equal("", r.dm.CalibrationText.text);
    }

    [Fact]
    public void InputErrorShowsEachCodesText()
    {
        using var r = new Run();
        r.dm.InputError(2);
        Assert.Equal(Run.Text("videoerror"), r.dm.CalibrationText.text);
        r.dm.InputError(3);
        Assert.Equal(Run.Text("videoerror"), r.dm.CalibrationText.text);
        r.dm.InputError(4, "5000");
        Assert.Equal(Run.Text("portinuse", new() { ["port"] = "5000" }), r.dm.CalibrationText.text);
        r.dm.InputError(1);
        Assert.Equal(Run.Text("cameraerror"), r.dm.CalibrationText.text);
    }
}
