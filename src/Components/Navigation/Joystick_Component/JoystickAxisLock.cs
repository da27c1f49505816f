namespace StreetDataInsight
{
    /// <summary>Which stick axis the joystick holds at zero (stored as an int with the component).</summary>
    public enum JoystickAxisLock
    {
        None,
        LockX,
        LockY
    }
}
