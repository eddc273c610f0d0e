/*
 * A mutable integer 2D point with component-wise addition and subtraction, value equality and a
 * compact text form.
 */
using System;

namespace OpenAT.Sim.Hall
{
    /// <summary>Integer point.</summary>
    public struct Pt : IEquatable<Pt>
    {
        public int X, Y;
        public Pt(int x, int y) { X = x; Y = y; }
        public static Pt operator +(Pt a, Pt b) => new Pt(a.X + b.X, a.Y + b.Y);
        public static Pt operator -(Pt a, Pt b) => new Pt(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Pt a, Pt b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Pt a, Pt b) => !(a == b);
        public bool Equals(Pt o) => this == o;
        public override bool Equals(object o) => o is Pt p && this == p;
        /// <summary>
        /// Different points can share a hash, such as (0,7919) and (1,0); equality still tells them
        /// apart.
        /// </summary>
        public override int GetHashCode() => X * 7919 + Y;
        public override string ToString() => $"({X},{Y})";
    }
}
