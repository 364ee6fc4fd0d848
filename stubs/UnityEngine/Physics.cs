// Stand-in for the Unity engine: bounds-based physics. Colliders are world AABBs; bodies integrate, rest and touch.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126,
    }
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool isTrigger;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.gameObject.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);
        public virtual Bounds bounds { get { Bounds local = LocalBox; return Physics.WorldBox(transform, local.center, local.size); } }
        /// <summary>
        /// Gives the nearest point on the collider's world axis-aligned box, not on its real shape
        /// as Unity does, so a capsule or a rotated box can yield corner points Unity would not.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        internal override void OnAttached() => Physics.colliders.Add(this);
        internal override void OnRemoved() => Physics.colliders.Remove(this);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        internal int direction = 1;
        internal override Bounds LocalBox
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class Collision
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
    }

    public class ControllerColliderHit
    {
        public Collider collider { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                return body != null ? body.transform : collider != null ? collider.transform : null;
            }
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public bool detectCollisions = true;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public Vector3 centerOfMass;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        [NonSerialized] internal Vector3 force, acceleration, impulse, velocityChange, torque, angularChange;
        [NonSerialized] internal Vector3? movePosition;
        [NonSerialized] internal Quaternion? moveRotation;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: force += f; break;
                case ForceMode.Acceleration: acceleration += f; break;
                case ForceMode.Impulse: impulse += f; break;
                default: velocityChange += f; break;
            }
        }

        public void AddTorque(Vector3 t, ForceMode mode)
        {
            float inertia = Inertia;
            switch (mode)
            {
                case ForceMode.Force: torque += t / inertia; break;
                case ForceMode.Acceleration: torque += t; break;
                case ForceMode.Impulse: angularChange += t / inertia; break;
                default: angularChange += t; break;
            }
        }

        public void MovePosition(Vector3 position) => movePosition = position;
        public void MoveRotation(Quaternion rot) => moveRotation = rot;
        /// <summary>
        /// Does nothing here, since bodies in this stub never sleep; in Unity it wakes a sleeping
        /// body.
        /// </summary>
        public void WakeUp() { }

        /// <summary>A box's moment of inertia about its centre, from the body's collider bounds.</summary>
        internal float Inertia
        {
            get
            {
                Vector3 e = Physics.BodyBounds(this).extents;
                return Math.Max(0.001f, mass * Math.Max(0.02f, (e.x * e.x + e.y * e.y + e.z * e.z) / 3f));
            }
        }

        internal override void OnAttached() => Physics.bodies.Add(this);
        internal override void OnRemoved() => Physics.bodies.Remove(this);
    }

    public struct JointSpring { public float spring, damper, targetPosition; }
    public struct JointLimits { public float min, max; }
    public struct JointDrive { public float positionSpring, positionDamper, maximumForce; }
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 connectedAnchor;
        public Vector3 axis = Vector3.right;
        public bool autoConfigureConnectedAnchor = true;
        public float breakForce = float.PositiveInfinity;
        public float breakTorque = float.PositiveInfinity;
        public bool enableCollision;

        internal Vector3 WorldAnchor => transform.TransformPoint(anchor);
        internal Vector3 WorldConnectedAnchor =>
            connectedBody != null ? connectedBody.transform.TransformPoint(connectedAnchor) : connectedAnchor;

        internal override void OnAttached()
        {
            Physics.joints.Add(this);
            // Unity fills the connected anchor from where the anchor stands now.
            if (connectedBody == null) connectedAnchor = transform.TransformPoint(anchor);
        }
        internal override void OnRemoved() => Physics.joints.Remove(this);
        internal virtual void Apply(Rigidbody body, float dt) { }
    }

    /// <summary>Turns its body about the hinge axis through the anchor, toward the spring's target, inside the limits.</summary>
    public class HingeJoint : Joint
    {
        public bool useSpring;
        public bool useLimits;
        public JointSpring spring;
        public JointLimits limits;
        [NonSerialized] float m_Angle;
        [NonSerialized] bool captured;
        [NonSerialized] Quaternion restRotation;
        [NonSerialized] Vector3 worldAxis;

        public float angle => m_Angle;

        internal override void Apply(Rigidbody body, float dt)
        {
            if (!captured)
            {
                captured = true;
                restRotation = body.transform.rotation;
                worldAxis = (restRotation * axis).normalized;
            }
            Vector3 pivot = WorldConnectedAnchor;
            float spin = Vector3.Dot(body.angularVelocity, worldAxis);
            if (useSpring)
                spin += ((spring.targetPosition - m_Angle) * Mathf.Deg2Rad * spring.spring - spin * spring.damper) / body.Inertia * dt;
            m_Angle += spin * dt * Mathf.Rad2Deg;
            if (useLimits)
            {
                if (m_Angle < limits.min) { m_Angle = limits.min; spin = Math.Max(0f, spin); }
                if (m_Angle > limits.max) { m_Angle = limits.max; spin = Math.Min(0f, spin); }
            }
            body.angularVelocity = worldAxis * spin;
            body.linearVelocity = Vector3.zero;
            body.transform.rotation = Quaternion.AxisAngle(worldAxis, m_Angle) * restRotation;
            body.transform.position += pivot - WorldAnchor;
        }

        // A hinged body turns with what pushes it: a force at a point becomes spin about the axis.
        internal void Push(Rigidbody body, Vector3 point, Vector3 deltaVelocity)
        {
            if (!captured) return;
            Vector3 arm = point - WorldConnectedAnchor;
            body.angularVelocity += worldAxis * (Vector3.Dot(Vector3.Cross(arm, deltaVelocity), worldAxis) / Math.Max(0.05f, arm.sqrMagnitude));
        }
    }

    /// <summary>Pulls its body's anchor toward the connected anchor as a damped spring of the drive's strength.</summary>
    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion, yMotion, zMotion, angularXMotion, angularYMotion, angularZMotion;
        public JointDrive xDrive, yDrive, zDrive;
        public Vector3 targetPosition;

        internal override void Apply(Rigidbody body, float dt)
        {
            Vector3 point = WorldAnchor;
            Vector3 target = WorldConnectedAnchor - targetPosition;
            Vector3 pointVelocity = body.linearVelocity + Vector3.Cross(body.angularVelocity, point - body.transform.position);
            if (connectedBody != null) pointVelocity -= connectedBody.linearVelocity;
            Vector3 stretch = target - point;
            Vector3 pull = new Vector3(
                Drive(xDrive, stretch.x, pointVelocity.x), Drive(yDrive, stretch.y, pointVelocity.y), Drive(zDrive, stretch.z, pointVelocity.z));
            // Only the linear pull is checked against breakForce, and breakTorque is never read;
            // the joint is destroyed without the OnJointBreak message Unity sends.
            if (pull.magnitude > breakForce) { Destroy(this); return; }
            Vector3 deltaVelocity = pull / Math.Max(0.001f, body.mass) * dt;
            HingeJoint hinge = body.GetComponent<HingeJoint>();
            if (hinge != null) { hinge.Push(body, point, deltaVelocity); return; }
            body.linearVelocity += deltaVelocity;
            Vector3 arm = point - body.transform.position;
            body.angularVelocity += Vector3.Cross(arm, pull) / body.Inertia * dt;
        }

        static float Drive(JointDrive drive, float stretch, float speed)
        {
            float f = drive.positionSpring * stretch - drive.positionDamper * speed;
            float limit = drive.maximumForce <= 0f ? float.PositiveInfinity : drive.maximumForce;
            return Mathf.Clamp(f, -limit, limit);
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<Joint> joints = new List<Joint>();
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static void Reset()
        {
            colliders.Clear(); bodies.Clear(); joints.Clear(); ignored.Clear(); touching.Clear();
        }

        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Bounds b = new Bounds(t.TransformPoint(center - h), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) != 0 ? -h.x : h.x, (i & 2) != 0 ? -h.y : h.y, (i & 4) != 0 ? -h.z : h.z)));
            return b;
        }

        internal static Bounds BodyBounds(Rigidbody body)
        {
            Bounds? all = null;
            foreach (Collider c in colliders)
                if (Live(c) && !c.isTrigger && c.attachedRigidbody == body)
                {
                    Bounds b = c.bounds;
                    if (all is Bounds a) { a.Encapsulate(b); all = a; } else all = b;
                }
            return all ?? new Bounds(body.transform.position, Vector3.one * 0.5f);
        }

        static bool Live(Collider c) => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy;

        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction triggers) =>
            Live(c) && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore);

        static bool Collides(Collider a, Collider b)
        {
            if (!Live(b) || b.isTrigger || a == b || ignored.Contains((a, b)) || ignored.Contains((b, a))) return false;
            Rigidbody other = b.attachedRigidbody;
            if (other != null && !other.detectCollisions) return false;
            return !(b is CharacterController cc && !cc.detectCollisions);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore) ignored.Add((collider1, collider2));
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        /// <summary>
        /// Does nothing here because every query reads collider bounds from the transforms at call
        /// time; Unity uses it to push pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        // ---- queries ----

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, Vector3 grow, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return hits;
            foreach (Collider c in colliders.ToArray())
            {
                if (!Passes(c, layerMask, triggers)) continue;
                Bounds b = c.bounds;
                b.extents += grow;
                if (b.Contains(origin)) continue;
                if (!b.IntersectRay(origin, dir, out float distance, out int axis) || distance > maxDistance || axis < 0) continue;
                // Hits are found on the collider's world box grown by the cast's half-size, so the
                // normal is always an axis direction of that box, unlike Unity's normal of the
                // real surface.
                Vector3 normal = Vector3.zero;
                normal[axis] = dir[axis] > 0f ? -1f : 1f;
                Vector3 point = c.bounds.ClosestPoint(origin + dir * distance);
                hits.Add(new RaycastHit { collider = c, distance = distance, normal = normal, point = point });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(ray.origin, ray.direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>
        /// The sphere is swept as a cube of half-size radius, so near box edges and corners it can
        /// hit where a true sphere in Unity would pass by.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, Vector3.one * radius, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(ray.origin, ray.direction, Vector3.one * radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, direction, Vector3.one * radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, direction, Vector3.one * radius, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        /// <summary>
        /// The capsule is swept as the box enclosing both end spheres: ends (0,0,0) and (0,2,0)
        /// with radius 0.5 give half-size (0.5,1.5,0.5) about centre (0,1,0).
        /// </summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 half = (point2 - point1) * 0.5f;
            Vector3 grow = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)) + Vector3.one * radius;
            return Cast(point1 + half, direction, grow, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(center, direction, OrientedExtents(halfExtents, orientation), maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>
        /// Turns a rotated box into the half-size of the axis-aligned box around it by summing the
        /// absolute parts of each rotated half-axis; Unity's box queries keep the rotation.
        /// </summary>
        static Vector3 OrientedExtents(Vector3 halfExtents, Quaternion orientation)
        {
            Vector3 r = orientation * new Vector3(halfExtents.x, 0f, 0f), u = orientation * new Vector3(0f, halfExtents.y, 0f), f = orientation * new Vector3(0f, 0f, halfExtents.z);
            return new Vector3(Math.Abs(r.x) + Math.Abs(u.x) + Math.Abs(f.x), Math.Abs(r.y) + Math.Abs(u.y) + Math.Abs(f.y), Math.Abs(r.z) + Math.Abs(u.z) + Math.Abs(f.z));
        }

        static Collider[] Overlap(Bounds area, int layerMask, QueryTriggerInteraction triggers) =>
            colliders.Where(c => Passes(c, layerMask, triggers) && c.bounds.Intersects(area)).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(new Bounds(center, OrientedExtents(halfExtents, orientation) * 2f), layerMask, queryTriggerInteraction);

        /// <summary>
        /// Tests the distance to each collider's world box, not to its real shape as Unity does.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            colliders.Where(c => Passes(c, layerMask, queryTriggerInteraction) && (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        /// <summary>
        /// The capsule becomes the box around both end points widened by the radius on every side,
        /// so regions beside its rounded ends count as overlapping here.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds area = new Bounds(point0, Vector3.zero);
            area.Encapsulate(point1);
            area.Expand(Vector3.one * (radius * 2f));
            return Overlap(area, layerMask, queryTriggerInteraction);
        }

        // ---- the step ----

        internal static void Step(float dt)
        {
            foreach (Rigidbody body in bodies.ToArray())
                if (!body.destroyed && body.gameObject.activeInHierarchy) Integrate(body, dt);
            // Drives pull first; hinges then turn what they were given and pin their bodies.
            foreach (Joint joint in joints.OrderBy(j => j is HingeJoint).ToArray())
            {
                Rigidbody body = joint.GetComponent<Rigidbody>();
                if (!joint.destroyed && body != null && !body.isKinematic && joint.gameObject.activeInHierarchy) joint.Apply(body, dt);
            }
            HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
            List<(Collider, Collider, Vector3)> events = new List<(Collider, Collider, Vector3)>();
            foreach (Rigidbody body in bodies.ToArray())
                if (!body.destroyed && !body.isKinematic && body.gameObject.activeInHierarchy && body.detectCollisions) Resolve(body, now, events);
            // Only Enter and Stay are sent; a pair that stops touching gets no OnCollisionExit,
            // and trigger colliders never take part, so no OnTrigger messages come, both of which
            // Unity sends.
            foreach ((Collider a, Collider b, Vector3 relative) in events)
            {
                string message = touching.Contains((a, b)) || touching.Contains((b, a)) ? "OnCollisionStay" : "OnCollisionEnter";
                Send(a, b, relative, message);
                Send(b, a, -relative, message);
            }
            touching = now;
        }

        static void Integrate(Rigidbody body, float dt)
        {
            if (body.movePosition is Vector3 target) { body.transform.position = target; body.movePosition = null; }
            if (body.moveRotation is Quaternion turn) { body.transform.rotation = turn; body.moveRotation = null; }
            Vector3 v = body.linearVelocity, w = body.angularVelocity;
            if (!body.isKinematic)
            {
                float mass = Math.Max(0.0001f, body.mass);
                v += body.force / mass * dt + body.acceleration * dt + body.impulse / mass + body.velocityChange;
                if (body.useGravity) v += gravity * dt;
                w += body.torque * dt + body.angularChange;
                v *= 1f / (1f + dt * body.linearDamping);
                w *= 1f / (1f + dt * body.angularDamping);
                RigidbodyConstraints k = body.constraints;
                if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
                if (w.magnitude > 50f) w = w.normalized * 50f;
                body.linearVelocity = v;
                body.angularVelocity = w;
                body.transform.position += v * dt;
                float degrees = w.magnitude * dt * Mathf.Rad2Deg;
                if (degrees > 1E-05f) body.transform.rotation = Quaternion.AxisAngle(w, degrees) * body.transform.rotation;
            }
            body.force = body.acceleration = body.impulse = body.velocityChange = body.torque = body.angularChange = Vector3.zero;
        }

        /// <summary>Pushes the body out of other objects' colliders along the axis of least overlap.</summary>
        static void Resolve(Rigidbody body, HashSet<(Collider, Collider)> now, List<(Collider, Collider, Vector3)> events)
        {
            Collider[] own = colliders.Where(c => Live(c) && !c.isTrigger && c.attachedRigidbody == body).ToArray();
            foreach (Collider mine in own)
            {
                foreach (Collider other in colliders.ToArray())
                {
                    if (other.attachedRigidbody == body || !Collides(mine, other)) continue;
                    Bounds a = mine.bounds, b = other.bounds;
                    if (!a.Intersects(b)) continue;
                    Rigidbody otherBody = other.attachedRigidbody;
                    Vector3 otherVelocity = otherBody != null ? otherBody.linearVelocity : Vector3.zero;
                    Vector3 relative = body.linearVelocity - otherVelocity;
                    int axis = 0;
                    float depth = float.MaxValue;
                    for (int i = 0; i < 3; i++)
                    {
                        float overlap = Math.Min(a.max[i] - b.min[i], b.max[i] - a.min[i]);
                        if (overlap < depth) { depth = overlap; axis = i; }
                    }
                    Vector3 normal = Vector3.zero;
                    normal[axis] = a.center[axis] < b.center[axis] ? -1f : 1f;
                    if (depth > 1E-04f)
                    {
                        // Against another moving body the push and the stop are shared by mass, as
                        // in an inelastic hit; against anything else this body gives way alone.
                        bool shared = otherBody != null && !otherBody.isKinematic;
                        float share = shared ? otherBody.mass / Math.Max(1E-04f, body.mass + otherBody.mass) : 1f;
                        body.transform.position += normal * (depth * share);
                        if (shared) otherBody.transform.position -= normal * (depth * (1f - share));
                        Vector3 v = body.linearVelocity;
                        float into = Vector3.Dot(v - otherVelocity, normal);
                        if (into < 0f)
                        {
                            // The push stops motion into the face; Coulomb friction (0.6, Unity's
                            // default) slows the sliding by at most 0.6 of that change.
                            v -= normal * (into * share);
                            if (shared) otherBody.linearVelocity += normal * (into * (1f - share));
                            Vector3 along = Vector3.ProjectOnPlane(v - otherVelocity, normal);
                            float slow = Math.Min(along.magnitude, 0.6f * -into * share);
                            if (slow > 0f) v -= along.normalized * slow;
                            body.linearVelocity = v;
                            body.angularVelocity *= 0.95f;
                        }
                    }
                    if (now.Add((mine, other)) && !now.Contains((other, mine))) events.Add((mine, other, relative));
                }
            }
        }

        static void Send(Collider self, Collider other, Vector3 relative, string message)
        {
            Collision collision = new Collision { collider = other, rigidbody = other.attachedRigidbody, relativeVelocity = relative };
            HashSet<GameObject> receivers = new HashSet<GameObject> { self.gameObject };
            Rigidbody body = self.attachedRigidbody;
            if (body != null) receivers.Add(body.gameObject);
            // Only active, enabled behaviours get the message here; Unity also sends collision
            // messages to disabled MonoBehaviours.
            foreach (GameObject go in receivers)
                foreach (Component component in go.components.ToArray())
                    if (component is Behaviour behaviour && behaviour.isActiveAndEnabled && !behaviour.destroyed) StandInEngine.Call(behaviour, message, collision);
        }

        // ---- the character controller's move ----

        internal static CollisionFlags MoveController(CharacterController controller, Vector3 motion, List<ControllerColliderHit> hits)
        {
            // The controller moves as an upright box, one axis at a time in the order x, z, y,
            // with no slope limit or skin width setting as Unity's controller has; it still slides
            // along a wall because each axis stops on its own.
            CollisionFlags flags = CollisionFlags.None;
            Collider[] blockers = colliders.Where(c => Collides(controller, c) && !c.transform.IsChildOf(controller.transform)).ToArray();
            flags |= MoveAxis(controller, 0, motion.x, blockers, hits, motion, true);
            flags |= MoveAxis(controller, 2, motion.z, blockers, hits, motion, true);
            flags |= MoveAxis(controller, 1, motion.y, blockers, hits, motion, false);
            return flags;
        }

        static CollisionFlags MoveAxis(CharacterController controller, int axis, float distance, Collider[] blockers, List<ControllerColliderHit> hits, Vector3 motion, bool mayStep)
        {
            if (Math.Abs(distance) < 1E-07f) return CollisionFlags.None;
            float allowed = Math.Abs(distance);
            Collider blocker = null;
            Bounds me = controller.bounds;
            const float skin = 1E-03f, shrink = 1E-04f;
            foreach (Collider c in blockers)
            {
                Bounds b = c.bounds;
                bool across = true;
                for (int i = 0; i < 3; i++)
                    if (i != axis && (me.max[i] - shrink <= b.min[i] || me.min[i] + shrink >= b.max[i])) across = false;
                if (!across) continue;
                float gap = distance > 0f ? b.min[axis] - me.max[axis] : me.min[axis] - b.max[axis];
                if (gap < -skin) continue;
                gap = Math.Max(0f, gap - skin);
                if (gap < allowed) { allowed = gap; blocker = c; }
            }
            if (blocker != null && mayStep)
            {
                float rise = blocker.bounds.max.y - me.min.y;
                // A side blocker whose top is no more than stepOffset above the feet is climbed by
                // rising just above it and retrying the move without stepping, for example a 0.2
                // tall ledge with stepOffset 0.3.
                if (rise > 0f && rise <= controller.stepOffset && MoveAxis(controller, 1, rise + 0.002f, blockers, hits, motion, false) == CollisionFlags.None)
                    return MoveAxis(controller, axis, distance, blockers, hits, motion, false);
            }
            Vector3 step = Vector3.zero;
            step[axis] = Math.Sign(distance) * allowed;
            controller.transform.position += step;
            if (blocker == null) return CollisionFlags.None;
            Vector3 normal = Vector3.zero;
            normal[axis] = distance > 0f ? -1f : 1f;
            hits.Add(new ControllerColliderHit
            {
                collider = blocker, normal = normal,
            });
            return axis != 1 ? CollisionFlags.Sides : distance < 0f ? CollisionFlags.Below : CollisionFlags.Above;
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        public float stepOffset = 0.3f;
        public bool detectCollisions = true;
        [NonSerialized] bool grounded;
        [NonSerialized] Vector3 m_Velocity;

        public bool isGrounded => grounded;
        public Vector3 velocity => m_Velocity;

        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));

        /// <summary>The capsule stays upright whichever way the character turns, so its box does not turn with it.</summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                Bounds local = LocalBox;
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(local.size, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z))));
            }
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            Vector3 start = transform.position;
            List<ControllerColliderHit> hits = new List<ControllerColliderHit>();
            CollisionFlags flags = Physics.MoveController(this, motion, hits);
            grounded = (flags & CollisionFlags.Below) != 0;
            float dt = Time.deltaTime;
            m_Velocity = dt > 0f ? (transform.position - start) / dt : Vector3.zero;
            // Each hit goes only to active, enabled behaviours on the controller's own object, and
            // carries only the collider and normal, without the point, move direction or move
            // length Unity's hit has.
            foreach (ControllerColliderHit hit in hits)
                foreach (Component component in gameObject.components.ToArray())
                    if (component is Behaviour behaviour && behaviour.isActiveAndEnabled) StandInEngine.Call(behaviour, "OnControllerColliderHit", hit);
            return flags;
        }
    }
}
