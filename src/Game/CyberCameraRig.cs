/*
 * Orbit camera that follows one agent of a MatchState. Bind sets the state, the agent index and
 * the starting pitch. Each Update then reads mouse look and scroll and places the camera from yaw,
 * pitch and Distance around a pivot above the agent's position. Mouse look applies only while the
 * cursor is locked, but scrolling zooms either way. PlanarForward and PlanarRight turn the yaw
 * into flat unit vectors for code that moves relative to the view.
 */
using DorraVel.Core;
using UnityEngine;

namespace DorraVel.Game
{
    /// <summary>
    /// 轨道摄像机：绕被操控单位（头顶 1.2m 的支点）按 Distance / 俯角环绕。
    /// 鼠标 视角 · 滚轮 距离 · Esc 释放光标（点击画面重新锁定）。
    /// </summary>
    public sealed class CyberCameraRig : MonoBehaviour
    {
        public float Distance = 9.5f;
        public float DefaultPitch = 38f;

        const float PivotHeight = 1.2f;
        const float LookSpeed = 3f;
        const float ZoomStep = 0.8f;
        const float MinDistance = 3f, MaxDistance = 20f;
        const float MinPitch = 5f, MaxPitch = 80f;

        MatchState _state;
        int _target;
        float _yaw;
        float _pitch;

        public bool CursorLocked { get { return Cursor.lockState == CursorLockMode.Locked; } }

        public Vector3 PlanarForward
        {
            // Yaw 0 faces +z and yaw 90 faces +x, which matches the yaw Quaternion.Euler uses for
            // the rotation set in Update.
            get { float r = _yaw * Mathf.Deg2Rad; return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r)); }
        }

        public Vector3 PlanarRight
        {
            get { float r = _yaw * Mathf.Deg2Rad; return new Vector3(Mathf.Cos(r), 0f, -Mathf.Sin(r)); }
        }

        public void Bind(MatchState state, int agentIndex)
        {
            _state = state;
            _target = agentIndex;
            _pitch = DefaultPitch;
        }

        public void SetTarget(int agentIndex)
        {
            _target = agentIndex;
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            // Only a running match takes the cursor; the camera outlives it into the lobby.
            else if (!CursorLocked && Input.GetMouseButtonDown(0) && FindObjectOfType<CyberMatchBootstrap>() != null)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            if (CursorLocked)
            {
                _yaw += Input.GetAxis("Mouse X") * LookSpeed;
                _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * LookSpeed, MinPitch, MaxPitch);
            }
            Distance = Mathf.Clamp(Distance - Input.mouseScrollDelta.y * ZoomStep, MinDistance, MaxDistance);

            // Before Bind, or when the index is outside the agent list, the camera keeps its last
            // pose, while look and zoom values still change.
            if (_state == null || _target < 0 || _target >= _state.Agents.Count) return;
            var p = _state.Agents[_target].Pos;
            float yaw = _yaw * Mathf.Deg2Rad;
            float pitch = _pitch * Mathf.Deg2Rad;
            // The camera sits behind the pivot along its view direction (pitch down, yaw around Y).
            float flat = Mathf.Cos(pitch) * Distance;
            // For example, with pitch 38 and Distance 9.5, the cosine puts the camera about 7.49
            // back horizontally and the sine about 5.85 up from the pivot.
            transform.position = new Vector3(p.x - Mathf.Sin(yaw) * flat,
                p.y + PivotHeight + Mathf.Sin(pitch) * Distance,
                p.z - Mathf.Cos(yaw) * flat);
            transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
        }
    }
}
