using Model;
using UI.Builder;

/// <summary>What the Build Shop asks of a locomotive's customization: whether it applies to a car and its parts UI.</summary>
public interface ILocomotiveCustomization
{
    string LocomotiveName { get; }

    bool CanCustomize(Car car);

    void BuildCustomPartsUI(UIPanelBuilder builder, Car car);

    void Initialize(Car car);

    void ValidateCustomizations(Car car);
}
