// Stand-in for RootMotion FinalIK (RootMotion.FinalIK): BipedIK with its limb solvers, weights as state.
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    /// <summary>
    /// Keeps a position weight and a rotation weight for each of four limb solvers, clamped to 0–1
    /// when set through the setters; BipedIK picks the solver by AvatarIKGoal and gets null for any
    /// other goal.
    /// </summary>
    public class IKSolver : Il2CppSystem.Object
    {
        public IKSolver() { }
        public IKSolver(IntPtr ptr) : base(ptr) { }
        public float IKPositionWeight { get; set; } = 1f;
        public float GetIKPositionWeight() => IKPositionWeight;
        public void SetIKPositionWeight(float weight) => IKPositionWeight = Math.Clamp(weight, 0f, 1f);
    }

    public class IKSolverLimb : IKSolver
    {
        public IKSolverLimb() { }
        public IKSolverLimb(IntPtr ptr) : base(ptr) { }
        public IKSolverLimb(AvatarIKGoal goal) { this.goal = goal; }
        public AvatarIKGoal goal { get; set; }
        public float IKRotationWeight { get; set; } = 1f;
        public float GetIKRotationWeight() => IKRotationWeight;
        public void SetIKRotationWeight(float weight) => IKRotationWeight = Math.Clamp(weight, 0f, 1f);
    }

    public class BipedIKSolvers : Il2CppSystem.Object
    {
        public BipedIKSolvers() { }
        public BipedIKSolvers(IntPtr ptr) : base(ptr) { }
        public IKSolverLimb leftFoot { get; set; } = new IKSolverLimb(AvatarIKGoal.LeftFoot);
        public IKSolverLimb rightFoot { get; set; } = new IKSolverLimb(AvatarIKGoal.RightFoot);
        public IKSolverLimb leftHand { get; set; } = new IKSolverLimb(AvatarIKGoal.LeftHand);
        public IKSolverLimb rightHand { get; set; } = new IKSolverLimb(AvatarIKGoal.RightHand);
    }

    public class SolverManager : MonoBehaviour
    {
        public SolverManager() { }
        public SolverManager(IntPtr ptr) : base(ptr) { }
    }

    // The solving itself (moving bones) is not rebuilt; the mod only zeroes the hand weights.
    public class BipedIK : SolverManager
    {
        public BipedIK() { }
        public BipedIK(IntPtr ptr) : base(ptr) { }
        public BipedIKSolvers solvers { get; set; } = new BipedIKSolvers();

        public IKSolverLimb GetGoalIK(AvatarIKGoal goal) => goal switch
        {
            AvatarIKGoal.LeftFoot => solvers.leftFoot,
            AvatarIKGoal.RightFoot => solvers.rightFoot,
            AvatarIKGoal.LeftHand => solvers.leftHand,
            AvatarIKGoal.RightHand => solvers.rightHand,
            _ => null,
        };
        public float GetIKPositionWeight(AvatarIKGoal goal) => GetGoalIK(goal).GetIKPositionWeight();
        public float GetIKRotationWeight(AvatarIKGoal goal) => GetGoalIK(goal).GetIKRotationWeight();
        public void SetIKPositionWeight(AvatarIKGoal goal, float weight) => GetGoalIK(goal).SetIKPositionWeight(weight);
        public void SetIKRotationWeight(AvatarIKGoal goal, float weight) => GetGoalIK(goal).SetIKRotationWeight(weight);
    }
}
