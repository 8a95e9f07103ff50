using System;
using System.Linq;
using UnityEngine;

namespace Dollars
{
    /// <summary>
    /// Applies each body frame to the model's humanoid bones: the hips position, then each bone's local Euler
    /// angles in HumanBodyBones order.
    /// </summary>
    public class AvatarBody : MonoBehaviour
    {
        static readonly HumanBodyBones[] legs =
        {
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg,
            HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, HumanBodyBones.LeftToes, HumanBodyBones.RightToes
        };
        MoCapMode mode = MoCapMode.jump;
        float sensitivity = 0.5f;
        Transform[] bones;
        Quaternion[] rest;
        Vector3 hipsRest;

        void Start()
        {
            var animator = GetComponent<Animator>();
            bones = Enum.GetValues<HumanBodyBones>().Where(b => b != HumanBodyBones.LastBone).Select(animator.GetBoneTransform).ToArray();
            rest = bones.Select(b => b == null ? Quaternion.identity : b.localRotation).ToArray();
            hipsRest = bones[0].localPosition;
        }

        public void SetMoCapMode(MoCapMode mode) => this.mode = mode;

        /// <summary>1 to 10: how far each frame moves toward the received pose, 10 all the way.</summary>
        public void SetSensitivity(int sensitivity) => this.sensitivity = sensitivity / 10f;

        /// <summary>jump moves the hips as received, flat holds their height, upperbody holds them and keeps the legs at rest.</summary>
        public void Apply(float[] frame)
        {
            var hips = new Vector3(frame[0], mode == MoCapMode.jump ? frame[1] : hipsRest.y, frame[2]);
            bones[0].localPosition = Vector3.Lerp(bones[0].localPosition, mode == MoCapMode.upperbody ? hipsRest : hips, sensitivity);
            for (int i = 0; i < bones.Length && i * 3 + 5 < frame.Length; i++)
            {
                if (bones[i] == null)
                    continue;
                var pose = mode == MoCapMode.upperbody && legs.Contains((HumanBodyBones)i) ? rest[i] : Quaternion.Euler(frame[i * 3 + 3], frame[i * 3 + 4], frame[i * 3 + 5]);
                bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, pose, sensitivity);
            }
        }
    }
}
