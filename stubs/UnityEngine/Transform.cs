// Stand-in for Unity's Transform, not the real UnityEngine: local position/rotation/scale under a parent chain, world values computed through the parents' matrices.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private static long _stampCounter;

        [System.NonSerialized] private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        // Grows on every change; a world matrix is stale when any stamp up the chain is newer.
        private long _stamp = ++_stampCounter;
        private long _cachedStamp = -1;
        private Matrix4x4 _cachedLocalToWorld;

        internal List<Transform> Children => _children;

        internal static long StampCounter => _stampCounter;

        internal long WorldStamp
        {
            get
            {
                long s = _stamp;
                for (Transform p = _parent; p != null; p = p._parent)
                {
                    if (p._stamp > s)
                    {
                        s = p._stamp;
                    }
                }
                return s;
            }
        }

        private void Touch()
        {
            _stamp = ++_stampCounter;
        }

        internal void CopyLocalFrom(Transform other)
        {
            _localPosition = other._localPosition;
            _localRotation = other._localRotation;
            _localScale = other._localScale;
            Touch();
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null)
                {
                    t = t._parent;
                }
                return t;
            }
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t._children)
                {
                    if (child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator()
        {
            return _children.ToArray().GetEnumerator();
        }

        /// <summary>
        /// Unlike Unity, which refuses a parent that would make a cycle, this stub has no check
        /// against parenting a transform under itself or one of its own descendants.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            bool was = gameObject.activeInHierarchy;
            SetParentSilently(p, worldPositionStays);
            bool now = gameObject.activeInHierarchy;
            if (!was && now)
            {
                GameObject.Activate(gameObject);
            }
            else if (was && !now)
            {
                GameObject.Deactivate(gameObject);
            }
        }

        internal void SetParentSilently(Transform p, bool worldPositionStays)
        {
            if (p == _parent)
            {
                return;
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                Vector3 parentScale = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, parentScale.x), Div(scale.y, parentScale.y), Div(scale.z, parentScale.z));
                Touch();
                SetPositionAndRotation(pos, rot);
            }
            Touch();
        }

        private static float Div(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        public Vector3 localPosition
        {
            get => _localPosition;
            set
            {
                _localPosition = value;
                Touch();
            }
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set
            {
                _localRotation = value;
                Touch();
            }
        }

        public Vector3 localScale
        {
            get => _localScale;
            set
            {
                _localScale = value;
                Touch();
            }
        }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            rotation = rot;
            position = pos;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                long stamp = WorldStamp;
                if (stamp != _cachedStamp)
                {
                    Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                    _cachedLocalToWorld = _parent == null ? local : _parent.localToWorldMatrix * local;
                    _cachedStamp = stamp;
                }
                return _cachedLocalToWorld;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            return localToWorldMatrix.MultiplyPoint3x4(p);
        }

        public Vector3 TransformDirection(Vector3 d)
        {
            return rotation * d;
        }
    }
}
