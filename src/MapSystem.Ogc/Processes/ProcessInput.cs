namespace MapSystem.Ogc.Processes;

/// <summary>
/// A named, typed input to a process.
/// </summary>
/// <param name="Name">Input name.</param>
/// <param name="Type">Type name of the input.</param>
/// <param name="Required">True when the client must supply this input.</param>
public sealed record ProcessInput(string Name, string Type, bool Required = true);
