namespace PowerShellUniversal;

/// <summary>
/// A configuration model that has a name.
/// </summary>
public interface IConfigurationNameModel : IConfigurationModel, INameModel
{
}

/// <summary>
/// A configuration model whose Name must be set.
/// </summary>
public interface IConfigurationRequiredNameModel : IConfigurationModel, IRequiredNameModel
{
}
