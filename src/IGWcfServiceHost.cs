namespace Telvovio.General.WcfService
{
  /// <summary>
  /// Host of WCF service.
  /// </summary>
  public interface IGWcfServiceHost : IGObject
  {
    /// <summary>
    /// Creates user process.
    /// </summary>
    /// <returns>User process instance.</returns>
    GWcfServiceUserProcess CreateUserProcess();
  }
}
