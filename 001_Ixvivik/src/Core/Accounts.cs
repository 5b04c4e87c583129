namespace Ixvivik.Core;

/// <summary>Este equipo, tal como se presenta al servidor del registro.</summary>
public sealed record DeviceInfo(string Id, string Name, string Platform);

/// <summary>La cuenta del registro con la que se inició sesión.</summary>
public sealed record AccountInfo(string Id, string Email);
