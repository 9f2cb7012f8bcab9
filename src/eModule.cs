namespace MilCamera
{
    /// <summary>
    /// Module to which this error code belongs
    /// </summary>
    public enum eModule
    {
        /// <summary>
        ///     IServerAPI 관련 Error Code
        /// </summary>
        Interface = 0,

        /// <summary>
        ///     Device 관련 Error Code
        /// </summary>
        Device = 1,

        /// <summary>
        /// Remote 관련 Error Code
        /// </summary>
        Remote = 2,

        /// <summary>
        ///     Stream Device 관련 Error Code
        /// </summary>
        Stream = 3
    }
}
