namespace FenveTra.Contracts.Hermes;

/// <summary>The same variable under the name the integrations page uses.</summary>
public sealed record HermesEnvironmentVariable(string Name, string Prompt, bool Required, bool Secret)
    : HermesCatalogEnvironmentVariable(Name, Prompt, Required, Secret);
