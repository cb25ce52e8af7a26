/*
 * A listed optional service with its state. Disabled is true when Start is 4, and Restorable when
 * the launcher holds its original start type. Selected is bound to the list's check box.
 */
namespace TorveLio;

internal sealed class ServiceChoice(ServiceInfo service, bool disabled, bool restorable)
{
    internal ServiceInfo Service { get; } = service;
    public bool Disabled { get; } = disabled;
    public bool Restorable { get; } = restorable;
    public string Name => Service.DisplayName;
    public string Description => Service.Description;
    public string Status => !Disabled ? "Ativo" : Restorable ? "Desativado pelo launcher" : "Desativado";
    public bool Selected { get; set; }
}
