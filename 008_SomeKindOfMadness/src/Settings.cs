/*
 * Options read by the patches; AllowOverfilling is write-only and sets the fill factor to 3 when
 * true and 1 when false.
 */
namespace SomeKindOfMadness;

class Settings
{
    public float InterContractChance { get; set; } = 0.25f;
    public float IndustryFillFactor { get; set; } = 1f;
    public bool AllowOverfilling { set { this.IndustryFillFactor = value ? 3f : 1f; } }
    public bool WhatIsThisBlockedYouAreTalkingAbout { get; set; } = false;
    public float PaymentMultiplier { get; set; } = 1f;
    public bool Directonless { get; set; } = false;
    public bool AllowShortTrips { get; set; } = false;
}
