/*
 * Per-master Grasp state kept across body changes: stacks, cooldown timer, last body seen.
 */
using RoR2;
using UnityEngine;

namespace Runes
{
    public class GraspTracker : MonoBehaviour
    {
        public int stacks;
        internal float stopwatch;
        internal CharacterBody body;
    }
}
