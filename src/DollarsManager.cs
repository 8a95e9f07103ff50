/*
 * Connects the Unity UI to the motion-capture back end and to the senders that stream the avatar
 * to other programs. Start loads settings.json from the folder above Application.dataPath,
 * corrects out-of-range values and applies the background, mode and face-capture state. It then
 * starts the back end, opens the UDP receiver, and after 1.5 s enables each sender whose sync flag
 * is set. UI handlers change one setting and write the whole file back through SaveSettings.
 * Update runs the calibration countdown and the C and L hotkeys. In trial mode it also limits
 * recording time and alternates the senders between sending and paused windows.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using uOSC;
using UnityEngine;
using UnityEngine.UI;
using Mediapipe.Unity.Holistic;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Mediapipe.Unity;
using Dollars;

/// <summary>
/// Controller script connecting the Unity UI to the motion capture back end and
/// managing OSC/VMC communication with other software.
/// </summary>
public class DollarsManager : MonoBehaviour
{
    /// <summary>
    /// BVHRecorder and BVHAnimationLoader components are added to this object, its Animator
    /// supplies the bones for both, and StartSync turns on its SkinnedMeshRenderers.
    /// </summary>
    public GameObject model;
    /// <summary>
    /// Each sender below is paired with the client it uses. The SetSync methods switch each pair on
    /// or off together, and the trial countdown in Update pauses and resumes them.
    /// </summary>
    public ExternalSender externalMotionSender;
    public uOscClient uosc;
    public MopSender mopsender;
    public OscClient ueosc;
    public LiveLinkSender lls;
    public ExternalSenderVAM senderVAM;
    public uOSC.uOscClient uoscVAM;
    public iCloneSender iclonesender;
    public ExternalSenderBlender senderBlender;
    public uOSC.uOscClient uoscBlender;
    /// <summary>
    /// SetFaceCap replays this solution, UpdateTolerance sets its confidence thresholds, and
    /// SetBackground sets its mask shader.
    /// </summary>
    public HolisticTrackingSolution solution;
    public GameObject camimage;

    /// <summary>
    /// Stays null until the first ToggleBVHRecording call, so Update and OnApplicationQuit check it
    /// before reading capturing.
    /// </summary>
    private BVHRecorder recorder;

    /// <summary>
    /// When true, Start turns trial off and hides every licence and trial text, whatever Session
    /// holds.
    /// </summary>
    public bool master = false;
    /// <summary>
    /// Gates the launch-argument check in Start and the blanking of the Unity and Unreal info texts
    /// in StartSync.
    /// </summary>
    private bool IxroRa = false;

    /// <summary>
    /// License validation
    /// </summary>
    public bool trial = true;

    public Text licenceText;
    public Text trialTextTitle;
    public Text trialTextCountDown;
    public Text trialTextBuy;
    /// <summary>
    /// Seconds left in the current send or pause window, stored as a StringEncryption string. Each
    /// read decrypts it and parses it with the invariant culture, and each change re-encrypts it.
    /// It starts at 20.8, is reset to 10.8 when a pause window begins and back to 20.8 when sending
    /// resumes. The display truncates these to 20 and 10.
    /// </summary>
    private string SendTimeLeft = StringEncryption.EncryptString("20.8");
    /// <summary>
    /// Recording seconds left for the whole trial session, stored like SendTimeLeft. Nothing here
    /// resets it, so after it reaches zero any new trial recording is ended on the next frame.
    /// </summary>
    private string RecordTimeLeft = StringEncryption.EncryptString("20.8");


    /// <summary>
    /// UI
    /// </summary>
    public Text infoTextUnity;
    public Text infoTextUE;
    public Text infoTextVAM;
    public Text infoTextiClone;
    public Text infoTextLiveLink;
    public Text infoTextBlender;
    public Text CalibrationText;
    private string outputText;
    public IPSettings ipSettings;
    /// <summary>
    /// Set to true by any SetSync call that enables a target and never set back to false in this
    /// class. Update meters send time only while it is true.
    /// </summary>
    private bool syncing = false;
    public Image imageJump;
    public Image imagestand;
    public Image imageupper;
    public  Image imagerecord;
    public Image imagestop;
    public Image imagefacecap;
    public Image imagefacecapstop;
    public bool masked = false;
    /// <summary>
    /// Loaded in Start. Every localized message below is read from it, so those methods need Start
    /// to have run first.
    /// </summary>
    StringTable stringTable;

    /// <summary>
    /// Face capture
    /// </summary>
    public AvatarBody dac;
    public AvatarFace daf;
    public GameObject FaceViewer;
    /// <summary>
    /// Holds the state last applied by SetFaceCap; ToggleFaceCap flips it.
    /// </summary>
    private bool facecap = false;
    public HolisticTrackingGraph graph;
    public Shader maskShader;
    public Shader transparentShader;
    public RawImage backgroundImage;
    public bool isHorizontallyFlipped = true;
    public UDPReceiver udpr;
    public BackendController bec;
    public FaceCapResult fcr;
    public int imagesrc = 0;

    /// <summary>
    /// Cycled by ChangeFlatMode and loaded from ipSettings.mode in Start.
    /// </summary>
    public MoCapMode flat;

    /// <summary>
    /// Reads the string two characters at a time as hex bytes, so "0aFF" becomes {0x0A, 0xFF}. An
    /// odd length makes the last Substring throw, and a non-hex pair makes Convert.ToByte throw.
    /// Start catches both.
    /// </summary>
    public byte[] StringToByteArray(string hex)
    {
        return Enumerable.Range(0, hex.Length)
            .Where(x => x % 2 == 0)
            .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
            .ToArray();
    }

    /// <summary>
    /// Uses the provider's default CBC mode and PKCS7 padding, and the key length picks the AES
    /// size. Text is written through a StreamWriter into a CryptoStream over a memory buffer.
    /// </summary>
    private static byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
    {
        byte[] encrypted;
        using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
        {
            aesAlg.Key = Key;
            aesAlg.IV = IV;
            ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }

                    // The buffer is read only after the StreamWriter is disposed. Disposing it
                    // closes the CryptoStream, which writes the final padded block. Reading any
                    // earlier would lose that block, and MemoryStream.ToArray still works after
                    // the stream is closed.
                    encrypted = msEncrypt.ToArray();
                }
            }
        }
        return encrypted;
    }

    /// <summary>
    /// Every call passes a fresh key from GetKey along with the camera and resolution ids as
    /// strings. All calls here pass an empty file.
    /// </summary>
    public void StartBackend(string camID, string resoID, int port, string file){
        bec.Startbackend( GetKey() ,camID, resoID, port, file);
    }

    /// <summary>
    /// Cycles jump → flat → upperbody → jump, and any other current value goes to jump. Exactly one
    /// of the three mode icons is left enabled.
    /// </summary>
    public void ChangeFlatMode()
    {
        if(flat == MoCapMode.jump){
            flat = MoCapMode.flat;
            imagestand.enabled = true;
            imageJump.enabled = false;
            imageupper.enabled = false;
        }
        else if(flat == MoCapMode.flat){
            flat = MoCapMode.upperbody;
            imagestand.enabled = false;
            imageJump.enabled = false;
            imageupper.enabled = true;
        }
        else{
            flat = MoCapMode.jump;
            imagestand.enabled = false;
            imageJump.enabled = true;
            imageupper.enabled = false;
        }
        // The new mode goes to the avatar first and is then saved as its int value, which Start
        // casts back on the next launch.
        dac.SetMoCapMode(flat);
        ipSettings.mode = (int)flat;
        SaveSettings(ipSettings);
    }

    /// <summary>
    /// Always replays the solution. The new state is persisted as 1 or 0.
    /// </summary>
    public void ToggleFaceCap()
    {
        if (facecap)
        {
            SetFaceCap(false, true);
            ipSettings.facecap = 0;
        }
        else
        {
            SetFaceCap(true, true);
            ipSettings.facecap = 1;
        }
        SaveSettings(ipSettings);
    }

    /// <summary>
    /// Copies one flag to the graph, the face viewer and all five senders so they stay in step.
    /// Start passes restartSolution false so the solution is not replayed during startup, while
    /// ToggleFaceCap passes true.
    /// </summary>
    private void SetFaceCap(bool cap, bool restartSolution)
    {
        facecap = cap;
        FaceViewer.SetActive(cap);
        graph.blenshapes = cap;
        externalMotionSender.facecap = cap;
        senderBlender.facecap = cap;
        mopsender.facecap = cap;
        iclonesender.facecap = cap;
        senderVAM.facecap = cap;
        if(restartSolution){
            solution.resetCalibration = false;
            solution.Play();
        }
        // The enabled icon shows the action available next, so while capture is on the stop icon
        // is shown.
        if (cap)
        {
            imagefacecap.enabled = false;
            imagefacecapstop.enabled = true;
        }
        else
        {
            imagefacecap.enabled = true;
            imagefacecapstop.enabled = false;
        }
    }

    /// <summary>
    /// Start passes the saved int cast to the enum, so any value other than masked or hide, even
    /// one outside the enum, takes the default branch and uses the transparent shader.
    /// </summary>
    public void SetBackground(DollarsMarkerlessEnums.BackgroundMode background)
    {
        switch (background)
        {
            case DollarsMarkerlessEnums.BackgroundMode.masked:
                backgroundImage.enabled = true;
                solution.ma._maskShader = maskShader;
                break;
            case DollarsMarkerlessEnums.BackgroundMode.hide:
                backgroundImage.enabled = false;
                break;
            default:
                backgroundImage.enabled = true;
                solution.ma._maskShader = transparentShader;
                break;
        }
    }

    /// <summary>
    /// Encrypts the local time formatted yyyy-MM-dd-HH-mm-ss and returns it as uppercase hex
    /// without separators. The 19 ASCII characters pad to two 16-byte blocks, so the result is 32
    /// bytes and 64 hex characters. It changes every second, and it uses the same format, key and
    /// IV that Start's launch check decrypts.
    /// </summary>
    String GetKey()
    {
        string key = "YOUR_32_BYTE_AES_KEY_PLACEHOLDER";  // 256 bit key
        string iv = "YOUR_16_BYTE_IV_";            // 128 bit IV
        byte[] encrypted = EncryptStringToBytes_Aes(DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"), Encoding.ASCII.GetBytes(key), Encoding.ASCII.GetBytes(iv));
        string encryptedString = BitConverter.ToString(encrypted).Replace("-", string.Empty);
        return encryptedString;
    }

    /// <summary>
    /// The order matters here. Localization comes first, then the optional launch check, then
    /// loading and validating settings, applying them, starting the back end and receiver, and
    /// scheduling StartSync. Licence display is set up last.
    /// </summary>
    private void Start()
    {
        Debug.Log(GetKey());
        stringTable = new LocalizedStringTable { TableReference = "Default" }.GetTable();
        Application.targetFrameRate = 60;
        Screen.SetResolution(1280, 720, false);
        // args[0] is the executable path, so the token is expected in args[1].
        string[] args = System.Environment.GetCommandLineArgs();
        // When IxroRa is set, the app quits unless args[1] is a hex AES-CBC/PKCS7 ciphertext of a
        // local timestamp in the format yyyy-MM-dd-HH-mm-ss that is less than 5 minutes old. Any
        // decrypt or parse failure also quits.
        if(IxroRa){
            // Application.Quit does not leave Start, so the setup below still runs in this call.
            if (args.Length < 2)
            {
                Application.Quit();
            }
            else
            {
                try
                {
                    AesCryptoServiceProvider aesProvider = new AesCryptoServiceProvider();
                    aesProvider.BlockSize = 128;
                    aesProvider.KeySize = 256;
                    aesProvider.Key = Encoding.ASCII.GetBytes("YOUR_32_BYTE_AES_KEY_PLACEHOLDER");  // 256 bit key
                    aesProvider.IV = Encoding.ASCII.GetBytes("YOUR_16_BYTE_IV_");            // 128 bit IV
                    aesProvider.Mode = CipherMode.CBC;
                    aesProvider.Padding = PaddingMode.PKCS7;
                    byte[] ba = StringToByteArray(args[1]);
                    // TransformFinalBlock strips the PKCS7 padding. A wrong key or altered data
                    // throws a CryptographicException, and the catch below quits.
                    byte[] decryptedBytes = aesProvider.CreateDecryptor().TransformFinalBlock(ba, 0, ba.Length);
                    string decryptedDate = Encoding.ASCII.GetString(decryptedBytes);
                    // Check for time mismatch
                    string format = "yyyy-MM-dd-HH-mm-ss";
                    // With a null provider the current culture is used. Any text that does not
                    // match the format exactly throws a FormatException.
                    DateTime date = DateTime.ParseExact(decryptedDate, format, null);
                    DateTime now = DateTime.Now;
                    // A token for 12:00:00 is accepted up to 12:04:59 and rejected from 12:05:00.
                    // A timestamp later than now also passes.
                    if (now >= date.AddMinutes(5))
                    {
                        Application.Quit();
                    }
                }
                catch (Exception e)
                {
                    Application.Quit();
                }
            }
        }
        
        // Load must come before validation. Validation may already save the corrected file.
        LoadSettings();
        ValidateSettings();

        SetBackground((DollarsMarkerlessEnums.BackgroundMode)ipSettings.background);
        flat = (MoCapMode)ipSettings.mode;
        dac.SetMoCapMode(flat);
        // Uses the same icon mapping as ChangeFlatMode: any saved mode that is neither jump nor
        // flat shows the upper-body icon.
        if (ipSettings.mode == (int)MoCapMode.jump){
            imagestand.enabled = false;
            imageJump.enabled = true;
            imageupper.enabled = false;
        }
        else if(ipSettings.mode == (int)MoCapMode.flat){
            imagestand.enabled = true;
            imageJump.enabled = false;
            imageupper.enabled = false;
        }
        else{
            imagestand.enabled = false;
            imageJump.enabled = false;
            imageupper.enabled = true;
        }
        // false means the solution is not replayed at startup.
        SetFaceCap(ipSettings.facecap == 1, false);
        isHorizontallyFlipped = ipSettings.flipped == 1;
        fcr.InitSmoother();
        SetSensitivityFace(ipSettings.facesensitivity);
        // The receiver and the back end are given the same port. A nonzero result from init shows
        // the port-in-use message with that port.
        udpr.port = ipSettings.frontendport;
        StartBackend(ipSettings.camID.ToString(), ipSettings.resoID.ToString(), ipSettings.frontendport, "");
        if (udpr.init() != 0){
            InputError(4, ipSettings.frontendport.ToString());
        }

        // The senders and the model renderers are switched on only when this delayed call runs.
        Invoke("StartSync", 1.5f);


        if (master)
        {
            trial = false;
            licenceText.enabled = false;
            trialTextTitle.enabled = false;
            trialTextCountDown.enabled = false;
            trialTextBuy.enabled = false;
        }
        else{
            // Session.valid is compared as the string "true". An empty or null ext1 shows the
            // localized full-version text; otherwise ext1 is appended as the expiry.
            if (Session.valid == "true")
            {
                trial = false;
                if (Session.ext1 == null || Session.ext1 == "")
                    licenceText.text =stringTable.GetEntry("fullversion").GetLocalizedString();
                else
                    licenceText.text = "Dollars NVIS\nexp. " + Session.ext1;
                licenceText.enabled = true;
                trialTextTitle.enabled = false;
                trialTextCountDown.enabled = false;
                trialTextBuy.enabled = false;
            }
            else
            {
                trial = true;
                licenceText.enabled = false;
                trialTextTitle.enabled = true;
                trialTextCountDown.enabled = true;
                trialTextBuy.enabled = true;
            }
        }
    }

    /// <summary>
    /// The help address comes from the localized table, so it can differ by language.
    /// </summary>
    public void GoToHelp()
    {
        Application.OpenURL(stringTable.GetEntry("helpurl").GetLocalizedString());
    }

    /// <summary>
    /// Save is called before Quit so that deleting the "valid" key persists to the next launch.
    /// </summary>
    public void Logout()
    {
        PlayerPrefs.DeleteKey("valid");
        PlayerPrefs.Save();
        Debug.Log("Quit");
        Application.Quit();
    }

    public void SetSensitivityFace(int facesensitivity)
    {
        fcr.SetSensitivity(facesensitivity);
    }

    public void SetSensitivity(int sensitivity)
    {
        
        dac.SetSensitivity(sensitivity);
    }

    /// <summary>
    /// The int is cast to DominantEye without a range check.
    /// </summary>
    public void SetDominantEye(int eye)
    {
        fcr.SetDominantEye((DominantEye) eye);
    }

    /// <summary>
    /// A lower level is stricter: 1 gives 0.99, 2 gives 0.98, 3 gives 0.9, and 4 or any other value
    /// gives 0.6 for both thresholds. The level is not saved here.
    /// </summary>
    public void UpdateTolerance(int tolerance)
    {
        switch (tolerance)
        {
            case 4:
                solution.minDetectionConfidence = 0.6f;
                solution.minTrackingConfidence = 0.6f;
                break;
            case 3:
                solution.minDetectionConfidence = 0.9f;
                solution.minTrackingConfidence = 0.9f;
                break;
            case 2:
                solution.minDetectionConfidence = 0.98f;
                solution.minTrackingConfidence = 0.98f;
                break;
            case 1:
                solution.minDetectionConfidence = 0.99f;
                solution.minTrackingConfidence = 0.99f;
                break;            
            default:
                solution.minDetectionConfidence = 0.6f;
                solution.minTrackingConfidence = 0.6f;
                break;
        }
    }

    /// <summary>
    /// Builds the recorder on first use, then starts or ends a capture based on its capturing flag.
    /// </summary>
    public void ToggleBVHRecording()
    {
        if (recorder == null)
            initBVHRecorder();

        if (!recorder.capturing)
            StartRecordBVH();
        else
            endCapture();

    }

    private void StartRecordBVH()
    {
        recorder.capturing = true;
        // Cancels a pending HideText from an earlier save so it cannot clear the "recording"
        // message.
        CancelInvoke("HideText");
        CalibrationText.text = stringTable.GetEntry("recording").GetLocalizedString();
        imagerecord.enabled = false;
        imagestop.enabled = true;
    }

    /// <summary>
    /// Removes any recorder already on the model and adds a new one set to target the Animator,
    /// with the hips as root. Bones, skeleton and hierarchy are built in that order, so the model
    /// needs a humanoid Animator.
    /// </summary>
    private void initBVHRecorder()
    {
        BVHRecorder existing = model.GetComponent<BVHRecorder>();
        if (existing != null)
        {
            // Destroy takes effect at the end of the frame, so the old and new recorders share the
            // model until then.
            Destroy(existing);
        }

        recorder = model.AddComponent<BVHRecorder>();
        recorder.targetAvatar = model.GetComponent<Animator>();
        recorder.scripted = true;
        recorder.blender = false;
        recorder.rootBone =
            model.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips);
        recorder.enforceHumanoidBones = true;

        recorder.getBones();

        recorder.buildSkeleton();
        recorder.genHierarchy();
    }


    /// <summary>
    /// Called from the toggle, from the trial limit in Update and from OnApplicationQuit. The
    /// capture is cleared after saving so the next recording starts empty, and the "saved" message
    /// is hidden after 2 s.
    /// </summary>
    private void endCapture()
    {

        recorder.capturing = false;
        recorder.filename = "";
        recorder.saveBVH();
        recorder.clearCapture();
        CalibrationText.text = stringTable.GetEntry("saved").GetLocalizedString();
        imagerecord.enabled = true;
        imagestop.enabled = false;
        CancelInvoke("HideText");
        Invoke("HideText", 2f);

    }


    /// <summary>
    /// Clears the message line, then asks for one .bvh file. A cancelled dialog returns an empty
    /// array and nothing changes.
    /// </summary>
    public void PlaybackBVH()
    {
        InputError(0);
        //First set the file extension filter 
        var extensions = new[] {
            new SFB.ExtensionFilter("BVH Files", "bvh")
        };
        string[] path = SFB.StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
        if (path.Length == 0)
        {
            return;
        }
        // Any previous loader is destroyed and replaced, so each load starts from a new component.
        BVHAnimationLoader player = model.GetComponent<BVHAnimationLoader>();

        if (player != null)
        {
            Destroy(player);
        }

        player = model.AddComponent<BVHAnimationLoader>();
        player.targetAvatar = model.GetComponent<Animator>();
        player.clipName = "anim1";
        player.filename = path[0];
        player.blender = false;

        try
        {
            HumanBodyBones[] boneNames = (HumanBodyBones[])System.Enum.GetValues(typeof(HumanBodyBones));
            // One entry for every HumanBodyBones value except the last, which is LastBone, so the
            // check inside the loop never matches. Each entry pairs an empty bvhName with the enum
            // name, for example "Hips".
            player.boneRenamingMap = new BVHAnimationLoader.FakeDictionary[boneNames.Length - 1];
            for (int i = 0; i < boneNames.Length - 1; i++)
            {
                if(boneNames[i] == HumanBodyBones.LastBone)
                    continue;
                player.boneRenamingMap[i].bvhName = "";
                player.boneRenamingMap[i].targetName = boneNames[i].ToString();
            }

            // Parse, load and play run in order. Any exception shows the "bvhnotcorrect" text and
            // leaves the new loader attached.
            player.parseFile();
            player.loadAnimation();
            player.anim.Play("anim1");
        }
        catch (Exception)
        {
            CalibrationText.text = stringTable.GetEntry("bvhnotcorrect").GetLocalizedString();
            return;
        }
    }

    /// <summary>
    /// Stops the animation before destroying the loader, and does nothing when no loader is
    /// attached.
    /// </summary>
    void StopBVH()
    {
        BVHAnimationLoader player = model.GetComponent<BVHAnimationLoader>();
        if (player != null)
        {
            player.stopAnimation();
            Destroy(player);
        }
    }

    /// <summary>
    /// Reads settings.json from the parent of Application.dataPath. A missing file or any read or
    /// parse failure falls back to defaults without writing a file.
    /// </summary>
    void LoadSettings()
    {
        string loadFilePath = System.IO.Path.GetFullPath(Application.dataPath + "/../settings.json");
        try
        {
            ipSettings = Json.Serializer.Deserialize<IPSettings>(System.IO.File.ReadAllText(loadFilePath));
        }
        catch (System.Exception)
        {
            ipSettings = new IPSettings();
        }
    }
    
    /// <summary>
    /// With no cameras the device count is 0, so any camID is reset to 0. Each correction saves the
    /// file at once.
    /// </summary>
    void ValidateSettings()
    {
        // Resets out-of-range values to 0 and saves them. camID must be below the device count,
        // resoID in the range 0 to 4.
        if (ipSettings.camID < 0 || ipSettings.camID >= WebCamTexture.devices.Length){
            ipSettings.camID = 0;
            SaveSettings(ipSettings);
        }
        if (ipSettings.resoID < 0 || ipSettings.resoID > 4){
            ipSettings.resoID = 0;
            SaveSettings(ipSettings);
        }        
    }

    /// <summary>
    /// Flags stored as ints use 1 for on and 0 for off. For serializers that call [OnDeserializing]
    /// methods, every field is reset to its default first, so a field missing from the stored data
    /// keeps its default.
    /// </summary>
    [System.Serializable]
    public class IPSettings
    {
        public string ip = "127.0.0.1";
        public int port = 39539;
        [OptionalField]
        public int portUE = 39639;
        [OptionalField]
        public int portLiveLink = 11111;
        [OptionalField]
        public int portVAM = 39739;
        [OptionalField]
        public int portiClone = 39839;
        [OptionalField]
        public int syncUnity = 0;
        [OptionalField]
        public int syncUE = 0;
        [OptionalField]
        public int syncVAM = 0;
        [OptionalField]
        public int synciClone = 0;
        [OptionalField]
        public int syncLiveLink = 0;
        [OptionalField]
        public int sensitivity = 5;
        [OptionalField]
        public int mode = 2;
        [OptionalField]
        public int tolerance = 4;
        [OptionalField]
        public int facecap = 1;
        [OptionalField]
        public int camID = 0;
        [OptionalField]
        public int resoID = 3;
        [OptionalField]
        public int background = 0;
        [OptionalField]
        public int flipped = 1;
        [OptionalField]
        public int frontendport = 4999;
        [OptionalField]
        public int facesensitivity = 3;
        [OptionalField]
        public int syncBlender = 0;
        [OptionalField]
        public int portBlender = 40339;

        /// <summary>
        /// These values must match the field initializers above, so change both together.
        /// </summary>
        [OnDeserializing]
        internal void OnDeserializingMethod(StreamingContext context)
        {
            ip = "127.0.0.1";
            port = 39539;
            portUE = 39639;
            portLiveLink = 11111;
            portVAM = 39739;
            portiClone = 39839;
            syncUnity = 0;
            syncUE = 0;
            syncVAM = 0;
            synciClone = 0;
            syncLiveLink = 0;
            sensitivity = 5;
            mode = 2;
            tolerance = 4;
            facecap = 1;
            camID = 0;
            resoID = 3;
            background = 0;
            flipped = 1;
            frontendport = 4999;
            facesensitivity = 3;
            syncBlender = 0;
            portBlender = 40339;
        }
    }

    /// <summary>
    /// Replaces the live ipSettings reference and writes the whole object as readable JSON. IO
    /// exceptions are not caught here and reach the caller.
    /// </summary>
    public void SaveSettings(IPSettings settings)
    {
        ipSettings = settings;
        string saveFilePath = System.IO.Path.GetFullPath(Application.dataPath + "/../settings.json");
        var directoryPath = Path.GetDirectoryName(saveFilePath);
        if (!Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }
        File.WriteAllText(saveFilePath, Json.Serializer.ToReadable(Json.Serializer.Serialize(ipSettings)));
    }

    /// <summary>
    /// Starts the 6 s countdown that Update runs down before calling fcr.Calibrate.
    /// </summary>
    public void calibrate()
    {
        currentTime = startTime;
        updateTime = true;
    }

    /// <summary>
    /// All six SetSync methods share one pattern. Enabling sets the target address and syncing,
    /// disabling stops the sender, and each writes an ON or OFF status line.
    /// </summary>
    public void SetSyncUnity(bool sync, string ip, int port)
    {
        if (sync)
        {
            uosc.enabled = true;
            externalMotionSender.enabled = true;
            externalMotionSender.ChangeOSCAddress(ip, port);
            syncing = true;
            infoTextUnity.text = "Unity\t:ON\r\n";
        }
        else
        {
            uosc.enabled = false;
            externalMotionSender.enabled = false;
            infoTextUnity.text = "Unity\t:OFF\r\n";
        }
    }

    public void SetSyncBlender(bool sync, string ip, int port)
    {
        if (sync)
        {
            uoscBlender.enabled = true;
            senderBlender.enabled = true;
            senderBlender.ChangeOSCAddress(ip, port);
            syncing = true;
            infoTextBlender.text = "Blender\t:ON\r\n";
        }
        else
        {
            uoscBlender.enabled = false;
            senderBlender.enabled = false;
            infoTextBlender.text = "Blender\t:OFF\r\n";
        }
    }

    public void SetSyncVAM(bool sync, string ip, int port)
    {
        if (sync)
        {
            uoscVAM.enabled = true;
            senderVAM.enabled = true;
            senderVAM.ChangeOSCAddress(ip, port);
            syncing = true;
            infoTextVAM.text = "VAM\t\t:ON\r\n";
        }
        else
        {
            uoscVAM.enabled = false;
            senderVAM.enabled = false;
            infoTextVAM.text = "VAM\t\t:OFF\r\n";
        }
    }

    public void SetSynciClone(bool sync, string ip, int port)
    {
        if (sync)
        {
            // The server is stopped before it is started, so enabling again with a new address
            // replaces the previous server.
            iclonesender.StopServer();
            iclonesender.StartServer(ip, port);
            iclonesender.sending = true;
            syncing = true;
            infoTextiClone.text = "iClone\t:ON\r\n";
        }
        else
        {
            iclonesender.StopServer();
            iclonesender.sending = false;
            infoTextiClone.text = "iClone\t:OFF\r\n";
        }
    }

    public void SetSyncUE(bool sync, string ip, int port)
    {
        if (sync)
        {
            ueosc.enabled = true;
            ueosc.Run(ip, port);
            mopsender.enabled = true;
            syncing = true;
            infoTextUE.text = "Unreal\t:ON\r\n";
        }
        else
        {
            ueosc.enabled = false;
            mopsender.enabled = false;
            infoTextUE.text = "Unreal\t:OFF\r\n";

        }
    }

    public void SetSyncLiveLink(bool sync, string ip, int port)
    {
        if (sync)
        {
            lls.enabled = true;
            lls.InitConnection(ip, port);
            lls.isSending = true;
            syncing = true;
            infoTextLiveLink.text = "LLF\t\t:ON\r\n";
        }
        else
        {
            lls.enabled = false;
            lls.isSending = false;
            infoTextLiveLink.text = "LLF\t\t:OFF\r\n";
        }
    }

    /// <summary>
    /// Restarts the back end and receiver on the new port. The port is not saved to ipSettings
    /// here.
    /// </summary>
    public void SetNVPort(int port)
    {
        udpr.port = port;
        StartBackend(ipSettings.camID.ToString(), ipSettings.resoID.ToString(), port, "");
        if(udpr.init() != 0){
            InputError(4, port.ToString());
        }
    }   

    /// <summary>
    /// All targets share ipSettings.ip, and the Unity target uses the generic port field. It runs
    /// once, 1.5 s after Start.
    /// </summary>
    void StartSync()
    {
        SetSyncUnity(ipSettings.syncUnity == 1, ipSettings.ip, ipSettings.port);
        SetSyncUE(ipSettings.syncUE == 1, ipSettings.ip, ipSettings.portUE);
        SetSyncLiveLink(ipSettings.syncLiveLink == 1, ipSettings.ip, ipSettings.portLiveLink);
        SetSyncVAM(ipSettings.syncVAM == 1, ipSettings.ip, ipSettings.portVAM);
        SetSynciClone(ipSettings.synciClone == 1, ipSettings.ip, ipSettings.portiClone);
        SetSyncBlender(ipSettings.syncBlender == 1, ipSettings.ip, ipSettings.portBlender);
        if (IxroRa){
            infoTextUnity.text = "";
            infoTextUE.text = "";
        }
        CalibrationText.text = "";
        var renders = model.GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach(var renderer in renders){
            renderer.enabled = true;
        }
    }

    void HideText()
    {
        CalibrationText.text = "";
    }

    /// <summary>
    /// startTime is the calibration countdown length. resuming is true during a send window and
    /// false during a pause window.
    /// </summary>
    private float currentTime;
    private bool updateTime = false;
    private float startTime = 6f;
    private bool resuming = true;
    // Update is called once per frame
    void Update()
    {
        // Shows the whole seconds left, so 5.98 is displayed as 5. At zero or below it stops the
        // countdown, calibrates and hides the message after 2 s.
        if (updateTime)
        {
            currentTime -= Time.deltaTime;
            CalibrationText.text = stringTable.GetEntry("calibrationready").GetLocalizedString(new Dictionary<string,object>{["sec"]=(int)currentTime});
            if (currentTime <= 0)
            {
                updateTime = false;
                currentTime = 0;
                fcr.Calibrate();
                CalibrationText.text = stringTable.GetEntry("calibrationdone").GetLocalizedString();
                CancelInvoke("HideText");
                Invoke("HideText", 2f);
            }
        }

        // reset calibration at keypress
        if (Input.GetKeyDown(KeyCode.C))
        {
            calibrate();
        }

        if (Input.GetKeyDown(KeyCode.L))
        {
            PlaybackBVH();
        }
        
        if (trial)
        {
            if (recorder && recorder.capturing)
            {
                // Takes this frame's time off the trial recording budget, and ends the capture
                // once it reaches zero or below.
                RecordTimeLeft = StringEncryption.EncryptString((float.Parse(StringEncryption.DecryptString(RecordTimeLeft), CultureInfo.InvariantCulture) - Time.deltaTime).ToString(CultureInfo.InvariantCulture));
                trialTextCountDown.text = stringTable.GetEntry("pause").GetLocalizedString(new Dictionary<string,object>{["recordsec"]=(int)float.Parse(StringEncryption.DecryptString(RecordTimeLeft), CultureInfo.InvariantCulture),["syncsec"]=(int)float.Parse(StringEncryption.DecryptString(SendTimeLeft), CultureInfo.InvariantCulture)});
                if (float.Parse(StringEncryption.DecryptString(RecordTimeLeft), CultureInfo.InvariantCulture) <= 0 && recorder)
                {
                    endCapture();
                }

            }
            if (syncing)
            {
                // Send time is metered only while at least one target is enabled in the settings.
                if (ipSettings.syncUnity == 1 || ipSettings.syncUE == 1 || ipSettings.syncVAM == 1 ||
                        ipSettings.synciClone == 1 || ipSettings.syncBlender == 1 || ipSettings.syncLiveLink == 1)
                {
                    // In a send window, when time drops below zero every sender is paused and a
                    // 10.8 s pause window begins. In a pause window, when time runs out they are
                    // re-enabled and a 20.8 s send window begins, giving a cycle of about 31.6 s.
                    if (resuming)
                    {
                        SendTimeLeft = StringEncryption.EncryptString((float.Parse(StringEncryption.DecryptString(SendTimeLeft), CultureInfo.InvariantCulture) - Time.deltaTime).ToString(CultureInfo.InvariantCulture));

                        if (float.Parse(StringEncryption.DecryptString(SendTimeLeft), CultureInfo.InvariantCulture) < 0)
                        {
                            externalMotionSender.enabled = false;
                            ueosc.enabled = false;
                            senderVAM.enabled = false;
                            lls.isSending = false;
                            senderBlender.enabled = false;
                            resuming = false;
                            SendTimeLeft = StringEncryption.EncryptString("10.8");
                            iclonesender.sending = false;
                        }
                        trialTextCountDown.text = stringTable.GetEntry("pause").GetLocalizedString(new Dictionary<string,object>{["recordsec"]=(int)float.Parse(StringEncryption.DecryptString(RecordTimeLeft), CultureInfo.InvariantCulture),["syncsec"]=(int)float.Parse(StringEncryption.DecryptString(SendTimeLeft), CultureInfo.InvariantCulture)});
                    }
                    else
                    {
                        SendTimeLeft = StringEncryption.EncryptString((float.Parse(StringEncryption.DecryptString(SendTimeLeft), CultureInfo.InvariantCulture) - Time.deltaTime).ToString(CultureInfo.InvariantCulture));

                        if (float.Parse(StringEncryption.DecryptString(SendTimeLeft), CultureInfo.InvariantCulture) < 0)
                        {
                            externalMotionSender.enabled = true;
                            ueosc.enabled = true;
                            senderVAM.enabled = true;
                            resuming = true;
                            lls.isSending = true;
                            senderBlender.enabled = true;
                            // iClone is resumed only when its flag is set, because its sending
                            // flag also marks the target as enabled.
                            if (ipSettings.synciClone == 1)
                            {
                                iclonesender.sending = true;
                            }
                            SendTimeLeft = StringEncryption.EncryptString("20.8");
                        }

                        trialTextCountDown.text = stringTable.GetEntry("resume").GetLocalizedString(new Dictionary<string,object>{["recordsec"]=(int)float.Parse(StringEncryption.DecryptString(RecordTimeLeft), CultureInfo.InvariantCulture),["syncsec"]=(int)float.Parse(StringEncryption.DecryptString(SendTimeLeft), CultureInfo.InvariantCulture)});
                    }
                }
            }
        }

    }

    /// <summary>
    /// Saves a recording that is still running when the application quits.
    /// </summary>
    private void OnApplicationQuit()
    {
        if(recorder && recorder.capturing)
            endCapture();
    }

    /// <summary>
    /// Code 0 clears the message, 1 is a camera error, 2 a video error, and 4 is port in use, with
    /// the port filled in. Any other code leaves the text as it is.
    /// </summary>
    public void InputError(int i, string port=""){
        switch(i){
            case 0:
                CalibrationText.text = "";
                break;
            case 1:
                CalibrationText.text = stringTable.GetEntry("cameraerror").GetLocalizedString();
                break;
            case 2:
                CalibrationText.text = stringTable.GetEntry("videoerror").GetLocalizedString();
                break;
            case 4:
                CalibrationText.text = stringTable.GetEntry("portinuse").GetLocalizedString(new Dictionary<string,object>{["port"]=port});
                break;
            default:
                break;
        }
    }

    // Changes the color of the body-rendering
    public void ChangeBackground(bool hide)
    {
        // Alpha 0 hides both images. Otherwise they get a blue tint with alpha 0.39215687, which
        // is 100/255.
        if (hide)
        {
            TopImage.color = new Color(1f, 1f, 1f, 0f);
            SideImage.color = new Color(1f, 1f, 1f, 0f);
        }
        else
        {
            TopImage.color = new Color(0.2f, 0.4f, 0.8f, 0.39215687f);
            SideImage.color = new Color(0.2f, 0.4f, 0.8f, 0.39215687f);
        }
    }
    /// <summary>
    /// The two images whose color ChangeBackground sets.
    /// </summary>
    public Image TopImage;
    public Image SideImage;
}
