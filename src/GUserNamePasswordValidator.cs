/*
 * Accepts any user name and password, because Validate never throws.
 */
using System.IdentityModel.Selectors;

namespace Telvovio.General.WcfService
{
  public class GUserNamePasswordValidator : UserNamePasswordValidator
  {
    public override void Validate(string userName, string password)
    {
    }
  }
}
