// Stand-in for the game's code (Assembly-CSharp, namespace Characters.Movements): not the real game, only the members this project calls.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Movements
{
    public partial class Movement : MonoBehaviour
    {
        /// <summary>
        /// Movement keeps velocity, and CharacterController2D keeps position and the last standing
        /// collider. MoveHorizontal replaces only the x of velocity, and both teleports move the
        /// transform directly and report true.
        /// </summary>
        public Character owner;
        public CharacterController2D controller;
        public Push push;
        public Vector2 velocity;
        public float verticalVelocity;
        public bool isGrounded;

        public void MoveHorizontal(Vector2 direction)
        {
            velocity = new Vector2(direction.x, velocity.y);
        }
    }

    public partial class CharacterController2D : MonoBehaviour
    {
        public partial class CollisionState
        {
            public Collider2D lastStandingCollider;
        }

        public LayerMask terrainMask;
        public LayerMask oneWayPlatformMask;
        public CollisionState collisionState = new CollisionState();

        public bool IsInTerrain()
        {
            return false;
        }

        public void ResetBounds()
        {
        }

        public bool Teleport(Vector2 destination)
        {
            transform.position = destination;
            return true;
        }

        public bool TeleportUponGround(Vector2 destination, float distance)
        {
            return Teleport(destination);
        }

        public void ForceUpdateLastStandingCollier(Collider2D collider)
        {
            collisionState.lastStandingCollider = collider;
        }
    }

    public partial class Push
    {
        public Character _owner;
        public Character _from;
        public (Vector2, Vector2) _force;
        public (Curve, Curve) _curve;
        public bool smash;
        public bool ignoreOtherForce;
        public bool expireOnGround;
        public bool expired = true;

        public event Action onEnd;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Intialize()
        {
            expired = false;
        }

        /// <summary>Ends the push and raises onEnd.</summary>
        public void Expire()
        {
            expired = true;
            onEnd?.Invoke();
        }
    }
}
