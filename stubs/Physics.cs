/*
 * Stand-in for the game engine's physics and navigation (UnityEngine, UnityEngine.AI). Every
 * collider is a sphere around its object's position; ray and line casts meet the colliders of the
 * active objects on the layers in their mask, and a cast that starts inside a sphere does not meet
 * it. The walkable navigation mesh is the ground plane y = 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    public class Collider : Component
    {
        public float radius = 0.5f;
        public bool isTrigger;
    }

    public class Rigidbody : Component
    {
    }

    public class CharacterController : Component
    {
        public bool isGrounded = true;
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>The nearest collider the ray meets within maxDistance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider collider in Colliders(layerMask, includeTriggers: true))
            {
                if (Enters(ray.origin, ray.direction, collider, out float distance) && distance <= maxDistance
                    && (!found || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { collider = collider, distance = distance, point = ray.origin + ray.direction * distance };
                    found = true;
                }
            }
            return found;
        }

        /// <summary>Whether a collider lies between the two points.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 line = end - start;
            float length = line.magnitude;
            return length > 0f && Colliders(layerMask, queryTriggerInteraction != QueryTriggerInteraction.Ignore)
                .Any(c => Enters(start, line / length, c, out float distance) && distance <= length);
        }

        private static IEnumerable<Collider> Colliders(int layerMask, bool includeTriggers) =>
            HostLoop.objects.Where(o => o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0)
                .SelectMany(o => o.components.OfType<Collider>())
                .Where(c => includeTriggers || !c.isTrigger);

        /// <summary>The distance along the unit direction at which the ray enters the sphere.</summary>
        private static bool Enters(Vector3 origin, Vector3 direction, Collider sphere, out float distance)
        {
            distance = 0f;
            Vector3 toCenter = sphere.transform.position - origin;
            float radiusSquared = sphere.radius * sphere.radius;
            float along = Vector3.Dot(toCenter, direction);
            float missSquared = toCenter.sqrMagnitude - along * along;
            if (toCenter.sqrMagnitude <= radiusSquared || along < 0f || missSquared > radiusSquared)
                return false;
            distance = along - System.MathF.Sqrt(radiusSquared - missSquared);
            return true;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public class NavMeshAgent : Behaviour
    {
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The point dropped onto the plane, when it lies within maxDistance of it.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = OnPlane(sourcePosition) };
            return Mathf.Abs(sourcePosition.y) <= maxDistance;
        }

        /// <summary>The plane has no obstacles, so the path is the straight line between the points.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { OnPlane(sourcePosition), OnPlane(targetPosition) };
            return true;
        }

        private static Vector3 OnPlane(Vector3 point) => new Vector3(point.x, 0f, point.z);
    }
}
