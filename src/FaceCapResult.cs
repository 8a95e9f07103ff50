/*
 * Turns each received face frame into 52 weights between 0 and 1. SetWeights moves a smoothed copy
 * toward the frame, subtracts the neutral face that Calibrate took from that copy, scales the
 * result by the sensitivity, clamps it, and may then copy one eye's blink to the other. Smoothing
 * starts at 1, so until InitSmoother runs, each frame replaces the smoothed values outright.
 */
using System;
using UnityEngine;

namespace Dollars
{
    /// <summary>The 52 face weights, in ARKit order, that the senders read.</summary>
    public class FaceCapResult : MonoBehaviour
    {
        public static readonly string[] names =
        {
            "EyeBlinkLeft", "EyeLookDownLeft", "EyeLookInLeft", "EyeLookOutLeft", "EyeLookUpLeft", "EyeSquintLeft", "EyeWideLeft",
            "EyeBlinkRight", "EyeLookDownRight", "EyeLookInRight", "EyeLookOutRight", "EyeLookUpRight", "EyeSquintRight", "EyeWideRight",
            "JawForward", "JawLeft", "JawRight", "JawOpen", "MouthClose", "MouthFunnel", "MouthPucker", "MouthLeft", "MouthRight",
            "MouthSmileLeft", "MouthSmileRight", "MouthFrownLeft", "MouthFrownRight", "MouthDimpleLeft", "MouthDimpleRight",
            "MouthStretchLeft", "MouthStretchRight", "MouthRollLower", "MouthRollUpper", "MouthShrugLower", "MouthShrugUpper",
            "MouthPressLeft", "MouthPressRight", "MouthLowerDownLeft", "MouthLowerDownRight", "MouthUpperUpLeft", "MouthUpperUpRight",
            "BrowDownLeft", "BrowDownRight", "BrowInnerUp", "BrowOuterUpLeft", "BrowOuterUpRight", "CheekPuff", "CheekSquintLeft",
            "CheekSquintRight", "NoseSneerLeft", "NoseSneerRight", "TongueOut"
        };
        public float[] weights = new float[52];
        float[] smoothed = new float[52];
        float[] neutral = new float[52];
        float smoothing = 1;
        float scale = 1;
        DominantEye eye;

        /// <summary>Each face frame then moves the weights halfway toward the received ones.</summary>
        public void InitSmoother()
        {
            smoothed = new float[52];
            smoothing = 0.5f;
        }

        /// <summary>3 gives the weights as received.</summary>
        public void SetSensitivity(int sensitivity) => scale = sensitivity / 3f;

        public void SetDominantEye(DominantEye eye) => this.eye = eye;

        /// <summary>The current face becomes neutral: the weights are then measured above it.</summary>
        public void Calibrate() => neutral = (float[])smoothed.Clone();

        public void SetWeights(float[] received)
        {
            // The received frame must hold at least 52 values; a shorter one throws partway
            // through, after the earlier weights have already changed.
            for (int i = 0; i < weights.Length; i++)
            {
                // For example, with smoothing 0.5, a smoothed 0.2 and a received 0.6 give 0.4;
                // with sensitivity 6 (scale 2) and a neutral of 0.1, the weight is (0.4 - 0.1) * 2
                // = 0.6.
                smoothed[i] += (received[i] - smoothed[i]) * smoothing;
                weights[i] = Math.Clamp((smoothed[i] - neutral[i]) * scale, 0, 1);
            }
            // Indices 0 and 7 are EyeBlinkLeft and EyeBlinkRight, so the dominant eye's blink
            // drives both eyes.
            if (eye == DominantEye.left)
                weights[7] = weights[0];
            else if (eye == DominantEye.right)
                weights[0] = weights[7];
        }
    }
}
