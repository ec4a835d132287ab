using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FenraTix.Game
{
    /// <summary>
    /// Free-orbit camera rig for the game world: top-down RTS-style panning
    /// (keyboard and drag), smoothed scroll-wheel zoom and orbiting.
    ///
    /// Zoom moves a target distance by one multiplicative step per wheel notch;
    /// the actual distance eases toward it. Panning speed scales with distance
    /// so the on-screen speed stays roughly constant at any zoom.
    ///
    /// CameraRigController ensures a Camera is available (RequireComponent).
    /// </summary>
    [RequireComponent(typeof(Camera))]
    [DisallowMultipleComponent]
    public sealed class CameraRigController : MonoBehaviour
    {
        [Header("View")]
        [Tooltip("Point on the ground the camera looks at when the scene starts.")]
        [SerializeField] private Vector3 _startFocus = Vector3.zero;
        [Tooltip("Direction the camera faces in degrees around the Y axis. 0 = looking along +Z.")]
        [SerializeField] private float _yaw;
        [Tooltip("Camera tilt in degrees. 90 = straight down.")]
        [SerializeField, Range(20f, 90f)] private float _pitch = 55f;

        [Header("Zoom")]
        [SerializeField, Min(1f)] private float _startDistance = 30f;
        [SerializeField, Min(1f)] private float _minDistance = 6f;
        [SerializeField, Min(1f)] private float _maxDistance = 120f;
        [Tooltip("Distance multiplier per scroll notch.")]
        [SerializeField, Range(1.01f, 2f)] private float _zoomStep = 1.15f;
        [Tooltip("How fast the camera catches up with the target zoom. Higher = snappier.")]
        [SerializeField, Min(0.1f)] private float _zoomSharpness = 12f;

        [Header("Pan")]
        [Tooltip("Pan speed in world units per second, per unit of camera distance. Scaling with distance keeps the on-screen speed roughly constant at any zoom.")]
        [SerializeField, Min(0.01f)] private float _panSpeedPerDistance = 0.8f;
        [Tooltip("The focus point is kept within +/- this many units of the origin on X and Z.")]
        [SerializeField, Min(0f)] private float _panLimit = 100f;

        private const float MinPitch = 25f;
        private const float MaxPitch = 88f;

        private Camera _camera;
        private InputAction _panAction;
        private InputAction _zoomAction;
        private Vector3 _focus;
        private float _distance;
        private float _targetDistance;
        private bool _isDragPanning;
        private Vector3 _dragAnchor;
        private bool _hasPose;
        private Vector3 _poseFocus;
        private float _poseDistance;
        private float _poseYaw;
        private float _posePitch;
        private Vector3 _poseDrone;

        /// <summary>Toggles WASD panning and scroll zoom without disabling drag panning or the mouse buttons.</summary>
        public bool InputEnabled { get; set; } = true;

        /// <summary>Returns true when the pointer is over a UI panel, so the camera doesn't zoom when the user is trying to scroll a window.</summary>
        public Func<bool> PointerOverUi { get; set; }

        /// <summary>Snaps to the configured start pose immediately instead of easing into it.</summary>
        public void SnapToStartPose()
        {
            _focus = ClampToPanLimit(_startFocus);
            _distance = Mathf.Clamp(_startDistance, _minDistance, _maxDistance);
            _targetDistance = _distance;
            ApplyPose(force: true);
        }

        /// <summary>Encodes the current pose (focus X/Z, target distance, yaw, pitch) as invariant-culture text.</summary>
        public string PoseText => string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4}",
            _focus.x, _focus.z, _targetDistance, _yaw, _pitch);

        /// <summary>Restores a pose encoded by PoseText. Returns false and leaves the camera unchanged when the text is malformed.</summary>
        public bool TryRestorePose(string text)
        {
            // A null string is treated as empty, which splits into one part and fails the count
            // check below, so the camera is left untouched.
            string[] parts = (text ?? "").Split(new[] { ';' }, StringSplitOptions.None);
            float[] value = new float[5];
            // Exactly five fields are required, in the order PoseText writes them: focus X, focus
            // Z, target distance, yaw, pitch. Any extra or missing separator rejects the whole
            // text.
            if (parts.Length != value.Length)
            {
                return false;
            }
            for (int i = 0; i < value.Length; i++)
            {
                // Invariant culture matches PoseText, so "12.5" parses the same under every system
                // locale. NaN and infinity are rejected because they would poison the transform.
                if (!float.TryParse(parts[i],
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out value[i])
                    || float.IsNaN(value[i])
                    || float.IsInfinity(value[i]))
                {
                    return false;
                }
            }

            // Focus is not re-clamped to the pan limit here, so a saved pose outside the current
            // limit is restored as written.
            _focus = new Vector3(value[0], 0f, value[1]);
            // Preserve the exact pair. Normal wheel input smooths toward the
            // target, but a precise snapshot must not animate the restored view.
            _distance = _targetDistance = Mathf.Max(_minDistance, value[2]);
            // Repeat wraps any angle into [0, 360), so -30 becomes 330 and 725 becomes 5.
            _yaw = Mathf.Repeat(value[3], 360f);
            // Pitch is held to MinPitch..MaxPitch (25..88), not the inspector's 20..90 range, to
            // match what Rotate allows.
            _pitch = Mathf.Clamp(value[4], MinPitch, MaxPitch);
            ApplyPose(force: true);
            return true;
        }

        /// <summary>Ray through a screen position, using this rig's current transform and projection.</summary>
        public Ray ScreenRay(Vector2 screenPosition)
        {
            return _camera.ScreenPointToRay(screenPosition);
        }

        /// <summary>
        /// Projects a screen position into the world. Checks real scene geometry
        /// first so the result lands on whatever the player sees under the
        /// cursor, then falls back to the ground plane (y = 0) when the ray
        /// misses every collider. Returns false only if both tests fail
        /// (e.g. the camera points at the sky).
        /// </summary>
        public bool TryGetGroundPoint(Vector2 screenPosition, out Vector3 point)
        {
            Ray ray = _camera.ScreenPointToRay(screenPosition);
            // Colliders closer than 5000 units win over the ground plane, so the point lands on
            // terrain or buildings the player actually sees.
            if (Physics.Raycast(ray, out RaycastHit hit, 5000f))
            {
                point = hit.point;
                return true;
            }

            var groundPlane = new Plane(Vector3.up, 0f);
            // Plane.Raycast returns false when the ray runs parallel to the plane or the hit would
            // lie behind the camera.
            if (groundPlane.Raycast(ray, out float distance))
            {
                point = ray.GetPoint(distance);
                return true;
            }

            point = default;
            return false;
        }

        public float Distance => _distance;
        public float Yaw => _yaw;
        public Vector3 Focus => _focus;

        /// <summary>Raises or lowers the far zoom-out limit; it never goes below the minimum distance.</summary>
        public void SetMaxDistance(float distance)
        {
            // A value below _minDistance is raised to it, so the zoom range never inverts. The
            // current distance is not re-clamped until the next zoom update.
            _maxDistance = Mathf.Max(_minDistance, distance);
        }

        /// <summary>Raises or lowers the pan limit: focus stops at +/- this many units of the origin on X and Z.</summary>
        public void SetPanLimit(float limit)
        {
            // The limit is floored at 1 unit, so the focus can always move a little. The focus is
            // then pulled inside the new bounds and shown immediately.
            _panLimit = Mathf.Max(1f, limit);
            _focus = ClampToPanLimit(_focus);
            ApplyPose(force: true);
        }

        /// <summary>
        /// Starts a drag pan. The ground point under the cursor grabs onto the
        /// cursor and stays attached to it until EndDragPan, so world objects
        /// appear glued to the mouse while dragging.
        /// </summary>
        public void BeginDragPan(Vector2 screenPosition)
        {
            // If the cursor hits neither geometry nor the ground plane, no drag starts, and
            // UpdateDragPan does nothing until the next BeginDragPan.
            _isDragPanning = TryGetGroundPoint(screenPosition, out _dragAnchor);
        }

        /// <summary>Grabs the focus point onto the cursor while dragging, keeping the grabbed ground point fixed under it.</summary>
        public void UpdateDragPan(Vector2 screenPosition)
        {
            if (!_isDragPanning)
            {
                return;
            }

            Ray ray = _camera.ScreenPointToRay(screenPosition);
            // The plane passes through the anchor's own height, so a point grabbed on a rooftop
            // stays under the cursor rather than sliding against y = 0.
            var groundPlane = new Plane(Vector3.up, _dragAnchor);
            if (!groundPlane.Raycast(ray, out float rayDistance))
            {
                return;
            }

            Vector3 currentGroundPoint = ray.GetPoint(rayDistance);
            // Moving the focus by anchor minus current point shifts the world so the anchor sits
            // back under the cursor. Example: anchor (10,0,5) and cursor now over (12,0,5) moves
            // the focus by -2 on X.
            _focus = ClampToPanLimit(_focus + (_dragAnchor - currentGroundPoint));
            ApplyPose();
        }

        /// <summary>Ends any active drag pan.</summary>
        public void EndDragPan()
        {
            _isDragPanning = false;
        }

        /// <summary>
        /// Orbits the camera by the given angles. Yaw spins the facing direction
        /// around the world Y axis. Pitch adjusts the tilt clamped to
        /// [MinPitch, MaxPitch] so the camera can't flip over the top or tilt
        /// past a useful view.
        /// </summary>
        public void Rotate(float yawDegrees, float pitchDegrees)
        {
            _yaw = Mathf.Repeat(_yaw + yawDegrees, 360f);
            _pitch = Mathf.Clamp(_pitch + pitchDegrees, MinPitch, MaxPitch);
            ApplyPose();
        }

        private void Awake()
        {
            _camera = GetComponent<Camera>();
            // The camera's look is applied before the first pose, so the clip planes set by
            // ApplyPose are the last to be written.
            GraphicsLook.Apply(_camera);
            SnapToStartPose();
        }

        private void OnEnable()
        {
            // Pan reads WASD or the arrow keys, so both left-hand (WASD) and
            // right-hand (arrows) users can pan with a single action. Composite
            // bindings give us 2D vectors and automatic x/y mapping for each key.
            _panAction = new InputAction("Pan", type: InputActionType.Value,
                expectedControlType: "Vector2");
            _panAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");
            _panAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow")
                .With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow")
                .With("Right", "<Keyboard>/rightArrow");

            // Zoom reads the scroll wheel's Y axis directly.
            _zoomAction = new InputAction("Zoom", type: InputActionType.Value,
                binding: "<Mouse>/scroll/y", expectedControlType: "Axis");

            _panAction.Enable();
            _zoomAction.Enable();
        }

        private void OnDisable()
        {
            // A drag still in progress is dropped, so re-enabling never resumes a stale anchor.
            _isDragPanning = false;

            _panAction.Disable();
            _panAction.Dispose();
            _panAction = null;

            _zoomAction.Disable();
            _zoomAction.Dispose();
            _zoomAction = null;
        }

        private void LateUpdate()
        {
            // Even with input off, the pose is reapplied every frame so drag and rotate changes
            // still reach the transform.
            if (!InputEnabled)
            {
                ApplyPose();
                return;
            }
            // Unscaled time keeps zoom and pan at full speed while the game is paused or slowed.
            float deltaTime = Time.unscaledDeltaTime;
            UpdateZoom(deltaTime);
            UpdatePan(deltaTime);
            ApplyPose();
        }

        private void UpdateZoom(float deltaTime)
        {
            // Scroll is ignored over UI panels so scrolling a window doesn't also zoom.
            float scroll = PointerOverUi != null && PointerOverUi()
                ? 0f
                : _zoomAction.ReadValue<float>();
            // Only the sign of the scroll matters: any positive value is one step in. For example,
            // 30 / 1.15 ≈ 26.1.
            if (scroll > 0f)
            {
                _targetDistance /= _zoomStep; // scroll up: zoom in
            }
            else if (scroll < 0f)
            {
                _targetDistance *= _zoomStep; // scroll down: zoom out
            }

            _targetDistance = Mathf.Clamp(_targetDistance, _minDistance, _maxDistance);
            // The frame-rate-independent factor 1 - e^(-k·dt) gives the same easing at any fps.
            // With k = 12 and dt = 1/60 it is about 0.18 per frame.
            _distance = Mathf.Lerp(_distance, _targetDistance,
                1f - Mathf.Exp(-_zoomSharpness * deltaTime));
        }

        private void UpdatePan(float deltaTime)
        {
            Vector2 input = _panAction.ReadValue<Vector2>();
            if (input == Vector2.zero)
            {
                return;
            }

            // Pan relative to where the camera is facing.
            Vector3 panDirection = Quaternion.Euler(0f, _yaw, 0f) *
                                   new Vector3(input.x, 0f, input.y);
            // At distance 30 and 0.8 per unit the focus moves 24 units per second; at 120 it moves
            // 96.
            float panSpeed = _panSpeedPerDistance * _distance;
            _focus = ClampToPanLimit(_focus + panDirection * (panSpeed * deltaTime));
        }

        /// <summary>Optional check whether moving the drone from the last pose's position to a candidate position (with the given clearance radius) is blocked. When it returns true the rig keeps its last pose.</summary>
        public Func<Vector3, Vector3, float, bool> DronePathBlocked { get; set; }

        /// <summary>The drone's offset from the camera, in camera space: ahead of the camera at a depth that grows with distance, 60% of the way from the view centre to its bottom edge.</summary>
        public Vector3 DroneLocalPosition => DroneLocal(_distance);

        /// <summary>The drone's world size, proportional to its depth in front of the camera.</summary>
        public float DroneSize => DroneDepth(_distance) * 0.22f;

        private static float DroneDepth(float distance)
        {
            // Depth is never closer than 1.2 units, so the drone stays clear of the near plane at
            // minimum zoom.
            return Mathf.Max(1.2f, distance * 0.12f);
        }

        private Vector3 DroneLocal(float distance)
        {
            float depth = DroneDepth(distance);
            float fov = _camera != null ? _camera.fieldOfView : 60f;
            // tan(fov/2)·depth is the half-height of the view at that depth, so 0.6 of it sits 60%
            // of the way to the bottom edge. The negative Y puts it below centre.
            return new Vector3(0f, -depth
                * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * 0.6f, depth);
        }

        private void ApplyPose(bool force = false)
        {
            Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            Vector3 offset = rotation * Vector3.forward * _distance;
            Vector3 position = _focus - offset;
            // A pose whose drone path is blocked falls back to the last
            // accepted pose. force skips this: a restored snapshot must be exact.
            if (!force && _hasPose && DronePathBlocked != null
                && DronePathBlocked(_poseDrone, position + rotation * DroneLocal(_distance), DroneDepth(_distance) * 0.11f))
            {
                _focus = _poseFocus;
                // The target distance is reset too; otherwise the zoom would keep pushing into the
                // blocked pose every frame.
                _distance = _targetDistance = _poseDistance;
                _yaw = _poseYaw;
                _pitch = _posePitch;
                rotation = Quaternion.Euler(_pitch, _yaw, 0f);
                offset = rotation * Vector3.forward * _distance;
                position = _focus - offset;
            }
            // The accepted pose is recorded even when forced, so later blocked moves fall back to
            // it.
            _hasPose = true;
            _poseFocus = _focus;
            _poseDistance = _distance;
            _poseYaw = _yaw;
            _posePitch = _pitch;
            _poseDrone = position + rotation * DroneLocal(_distance);
            transform.SetPositionAndRotation(position, rotation);

            if (_camera != null)
            {
                // Keep the clip planes reachable across the wide zoom range
                // (the default far plane caps out at 1000 m).
                _camera.farClipPlane = Mathf.Max(1000f, _distance * 8f);
                // The near plane scales with zoom for depth precision and stays within 0.3..5.
                _camera.nearClipPlane = Mathf.Clamp(_distance * 0.01f, 0.3f, 5f);
            }
        }

        private Vector3 ClampToPanLimit(Vector3 point)
        {
            // Y is always flattened to 0, so the focus sits on the ground plane whatever height
            // was passed in.
            return new Vector3(
                Mathf.Clamp(point.x, -_panLimit, _panLimit),
                0f,
                Mathf.Clamp(point.z, -_panLimit, _panLimit));
        }

        private void OnValidate()
        {
            // This keeps the inspector values ordered so Clamp(min, max) never sees an inverted
            // range.
            _maxDistance = Mathf.Max(_maxDistance, _minDistance);
        }
    }
}
