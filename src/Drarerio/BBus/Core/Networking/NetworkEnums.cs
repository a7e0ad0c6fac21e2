/*
 * Defines network category and connectivity flags; All (3) equals Connected | Disconnected.
 */
using System;

namespace Drarerio.BBus.Core.Networking;

public enum NetworkCategory
{
    Public = 0,
    Private = 1,
    Authenticated = 2
}

[Flags]
public enum NetworkConnectivityLevels
{
    Connected = 1,
    Disconnected = 2,
    All = 3
}
