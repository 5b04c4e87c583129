namespace Ixvivik.Sync;

/// <summary>
/// Choice for combining this device's catalog with the account's when linking.
/// </summary>
public enum LinkChoice
{
    /// <summary>Unir el catálogo de este equipo con el de la cuenta (no se pierde nada).</summary>
    Join,
    /// <summary>Solo usar el de la cuenta; lo de este equipo no se mueve.</summary>
    UseAccount,
}

/// <summary>
/// What linking should do given the current state of this device and the account.
/// </summary>
public enum LinkSituation
{
    /// <summary>Ya hay un vínculo confirmado entre este equipo y la cuenta.</summary>
    AlreadyLinked,
    /// <summary>Decidir según la carta canónica de la cuenta.</summary>
    FromAccount,
    /// <summary>Subir este equipo como carta canónica de la cuenta.</summary>
    Upload,
    /// <summary>Pedirle al usuario que decida.</summary>
    Choose,
}
