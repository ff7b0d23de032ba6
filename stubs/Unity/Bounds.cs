// Stand-in for UnityEngine.Bounds (Unity engine host): an axis-aligned box kept as centre and extents.
using System;

namespace UnityEngine
{
    public struct Bounds
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        /// <summary>
        /// Read-only in this stub. Unity's Bounds also lets extents and size be set.
        /// </summary>
        public Vector3 extents => m_Extents;
        public Vector3 size => m_Extents * 2f;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 lo = m_Center - m_Extents, hi = m_Center + m_Extents;
            Vector3 olo = bounds.m_Center - bounds.m_Extents, ohi = bounds.m_Center + bounds.m_Extents;
            lo = new(Math.Min(lo.x, olo.x), Math.Min(lo.y, olo.y), Math.Min(lo.z, olo.z));
            hi = Vector3.Max(hi, ohi);
            m_Extents = (hi - lo) * 0.5f;
            m_Center = lo + m_Extents;
        }

        public bool Contains(Vector3 point)
        {
            Vector3 lo = m_Center - m_Extents, hi = m_Center + m_Extents;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = m_Center - m_Extents, hi = m_Center + m_Extents;
            return new(Math.Clamp(point.x, lo.x, hi.x), Math.Clamp(point.y, lo.y, hi.y), Math.Clamp(point.z, lo.z, hi.z));
        }

        public bool Intersects(Bounds bounds)
        {
            Vector3 lo = m_Center - m_Extents, hi = m_Center + m_Extents, olo = bounds.m_Center - bounds.m_Extents, ohi = bounds.m_Center + bounds.m_Extents;
            return lo.x <= ohi.x && hi.x >= olo.x && lo.y <= ohi.y && hi.y >= olo.y && lo.z <= ohi.z && hi.z >= olo.z;
        }
    }
}
