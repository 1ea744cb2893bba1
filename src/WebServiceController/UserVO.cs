namespace WebServiceController
{
/// <summary>
/// A user record of the cloud service, as getAuthenticatedUserAsync receives it; only whether one
/// came back is used.
/// </summary>
public class UserVO
{
}
}
