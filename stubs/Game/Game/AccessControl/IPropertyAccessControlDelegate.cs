// Stand-in for the game's per-object write authorization of key-value properties.
namespace Game.AccessControl
{
    public interface IPropertyAccessControlDelegate
    {
        AuthorizationRequirementInfo AuthorizationRequirementForPropertyWrite(string key);
    }
}
