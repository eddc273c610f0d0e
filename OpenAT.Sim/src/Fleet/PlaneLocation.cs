namespace OpenAT.Sim.Fleet
{
    /// <summary>Sonderorte eines Flugzeugs; alles unter 0 ist "unterwegs".</summary>
    public static class PlaneLocation
    {
        /// <summary>
        /// Any negative value means the plane is not on the ground; IsOnGround only checks the
        /// sign.
        /// </summary>
        public const int Landing = -1;
        public const int TakingOff = -2;
        public const int AtGate = -3;
        public const int Airborne = -5;
        public static bool IsOnGround(int ort) => ort >= 0;
    }
}
