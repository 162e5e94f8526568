// Stand-in for the game's own storage: the "_game" key-value object, the game settings kept with it, and
// who may write its keys (a lead partner).
using Game.AccessControl;
using KeyValue.Runtime;

namespace Game.State
{
    public class GameStorage
    {
        public const string ObjectId = "_game";

        public GameStorage(KeyValueObject keyValueObject)
        {
            KeyValueObject = keyValueObject;
        }

        public KeyValueObject KeyValueObject { get; }

        /// <summary>The miles a car runs between overhauls.</summary>
        public int OverhaulMiles { get; set; }

        /// <summary>The hour at which interchanges are served.</summary>
        public int InterchangeServeHour { get; set; } = 6;

        public AuthorizationRequirementInfo AuthorizationRequirementForPropertyWrite(string key) => AuthorizationRequirement.LeadPartner;
    }
}
