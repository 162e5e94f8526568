/*
 * Messages broadcast by OpsPatches before a car is routed, carrying the car, its position and the
 * candidate list. The list is the one the patch later passes to WaybillCar, so targets added
 * through AddTarget during the send join the weighted choice.
 */
using System.Collections.Generic;
using Game.State;
using GalaSoft.MvvmLight.Messaging;
using Model;
using Model.Ops;
using Track;
using UI.Builder;
using UI.CompanyWindow;
using UnityEngine;

namespace SomeKindOfMadness;

public abstract class OverrideCarDestination
{
    public IOpsCar Car { get; }
    public OpsCarPosition CarPosition { get; }
    private List<TargetIndustry> targets;
    public int TargetCount => targets.Count;

    internal OverrideCarDestination(IOpsCar car, OpsCarPosition carPosition, List<TargetIndustry> targets)
    {
        Car = car;
        CarPosition = carPosition;
        this.targets = targets;
    }

    public void AddTarget(TargetIndustry target)
    {
        targets.Add(target);
    }
}

public class EmptyCarWillBeRouted : OverrideCarDestination
{
    internal EmptyCarWillBeRouted(IOpsCar car, OpsCarPosition carPosition, List<TargetIndustry> targets) : base(car, carPosition, targets)
    {
    }
}

public class LoadedCarWillBeRouted : OverrideCarDestination
{
    internal LoadedCarWillBeRouted(IOpsCar car, OpsCarPosition carPosition, List<TargetIndustry> targets) : base(car, carPosition, targets)
    {
    }
}
