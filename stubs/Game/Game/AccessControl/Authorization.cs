// Stand-in for the game's access control: what a write asks of the player, from least to most.
namespace Game.AccessControl
{
    public enum AuthorizationRequirement
    {
        Player,
        Engineer,
        LeadPartner
    }

    public readonly struct AuthorizationRequirementInfo
    {
        public AuthorizationRequirementInfo(AuthorizationRequirement requirement)
        {
            Requirement = requirement;
        }

        public AuthorizationRequirement Requirement { get; }

        public static implicit operator AuthorizationRequirementInfo(AuthorizationRequirement requirement) => new(requirement);
    }
}
