/*
 * Forwards sprite particle spawns, argument for argument, to MCParticles.Sprite, so effect code
 * has one spawn entry point.
 */
using UnityEngine;

namespace HerobrineNotRemoved
{
    public static class MCSpriteParticle
    {
        internal static void Spawn(Sprite[] frames, Vector3 at, Vector3 velocity,
            float gravity, float friction, int lifeTicks, float sizeBlocks, Color colour)
        {
            MCParticles.Sprite(frames, at, velocity, gravity, friction, lifeTicks, sizeBlocks, colour);
        }
    }
}
