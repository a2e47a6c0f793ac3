using System;

namespace IPHornV2Updater
{
    /// <summary>
    /// The device refused the user name or password (API code 3, or 4 for the version call).
    /// </summary>
    class AuthenticationException : Exception
    {
    }

    /// <summary>
    /// The device's answer was not the JSON that the API describes.
    /// </summary>
    class DeviceNotReadyException : Exception
    {
    }
}
