namespace NorleTro.Launcher.Models;

public sealed class ApiEnvelope<T>
{
    public bool Ok { get; set; }
    public T? Data { get; set; }
}
