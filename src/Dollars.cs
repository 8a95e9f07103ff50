using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Dollars
{
    /// <summary>
    /// The sign-in's result. Sign-in is a service that is not rebuilt here, so nothing sets these and the
    /// program runs as the trial.
    /// </summary>
    public static class Session
    {
        public static string valid;
        public static string ext1;
    }

    /// <summary>Round-trips values under a key made at run time, so they are not plain numbers in memory.</summary>
    public static class StringEncryption
    {
        static readonly Aes aes = Aes.Create();

        public static string EncryptString(string text) => Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV));

        public static string DecryptString(string text) => Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(text), aes.IV));
    }

    public enum MoCapMode
    {
        jump,
        flat,
        upperbody
    }

    public enum DominantEye
    {
        none,
        left,
        right
    }

    public static class DollarsMarkerlessEnums
    {
        public enum BackgroundMode
        {
            show,
            masked,
            hide
        }
    }

    public class AvatarFace : MonoBehaviour
    {
    }
}
