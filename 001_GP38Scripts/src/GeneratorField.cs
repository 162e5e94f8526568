/*
 * Ties a locomotive's prime mover running flag to a stored boolean CSGF, with a second stored
 * boolean CSGFSwitch acting as its control. Awake finds the parent components, seeds both keys
 * when they are absent, and then observes them. A switch change writes the field value for this
 * locomotive. When this locomotive's air system reports MU disabled, it also writes the value for
 * coupled locomotives in both directions. A field change sets primeMover.running.
 */
using System.Collections.Generic;
using UnityEngine;
using Model;
using Game.Messages;
using Model.Definition;
using Model.Definition.Data;
using Model.Physics;

//Using Statements
using KeyValue.Runtime;
using Model.Ops;
using UI.Builder;
using Track;
using RollingStock;


public class GeneratorField : MonoBehaviour
{
    private PrimeMover primeMover;
    private KeyValueObject keyValueObject;
    private BaseLocomotive locomotive;
    private LocomotiveAirSystem locomotiveAirSystem;

    // Keys for KeyValueObject
    private const string GeneratorFieldKey = "CSGF";
    private const string GeneratorFieldSwitchKey = "CSGFSwitch";

    void Awake() 
    {
        primeMover = GetComponentInParent<PrimeMover>();
        keyValueObject = GetComponentInParent<KeyValueObject>();
        locomotive = GetComponentInParent<BaseLocomotive>();
        locomotiveAirSystem = GetComponentInParent<LocomotiveAirSystem>();

        // If any component is missing, nothing is seeded or observed.
        if (primeMover == null || keyValueObject == null || locomotive == null || locomotiveAirSystem == null)
        {
            Debug.LogError("GeneratorField requires PrimeMover, KeyValueObject, BaseLocomotive, and LocomotiveAirSystem components in parent");
            return;
        }

        // The switch is seeded first because the field's default is copied from it.
        InitializeGeneratorFieldSwitch();
        InitializeGeneratorField();

        keyValueObject.Observe(GeneratorFieldSwitchKey, OnGeneratorFieldSwitchChanged);
        keyValueObject.Observe(GeneratorFieldKey, OnGeneratorFieldChanged);
    }

    private void InitializeGeneratorFieldSwitch()
    {
        // A stored switch value is kept; only a missing key gets the default of true.
        if (!keyValueObject.Dictionary.ContainsKey(GeneratorFieldSwitchKey))
        {
            SetGeneratorFieldSwitch(true); // Default to True
        }
    }

    private void InitializeGeneratorField()
    {
        if (!keyValueObject.Dictionary.ContainsKey(GeneratorFieldKey))
        {
            SetGeneratorField(keyValueObject[GeneratorFieldSwitchKey].BoolValue);
        }
        else
        {
            // An existing value is applied directly because the observers aren't registered yet at
            // this point.
            primeMover.running = keyValueObject[GeneratorFieldKey].BoolValue;
        }
    }

    private void OnGeneratorFieldSwitchChanged(Value value)
    {
        // Values that aren't bool are ignored.
        if (value.Type == ValueType.Bool)
        {
            bool isOn = value.BoolValue;
            SetGeneratorFieldState(isOn);
        }
    }

    private void OnGeneratorFieldChanged(Value value)
    {
        if (value.Type == ValueType.Bool)
        {
            primeMover.running = value.BoolValue;
        }
    }

    public void SetGeneratorFieldSwitch(bool isOn)
    {
        keyValueObject[GeneratorFieldSwitchKey] = Value.Bool(isOn);
    }

    private void SetGeneratorFieldState(bool switchState)
    {
        // Set Generator Field for this locomotive
        SetGeneratorField(switchState);

        // Set Generator Field for coupled MU locomotives
        if (!locomotiveAirSystem.IsMuEnabled)
        {
            // Both ends are walked, so locomotives on either side of this one are reached.
            SetMuLocomotivesGeneratorField(switchState, Car.LogicalEnd.A);
            SetMuLocomotivesGeneratorField(switchState, Car.LogicalEnd.B);
        }
    }
    
    private void SetGeneratorField(bool isOn)
    {
        keyValueObject[GeneratorFieldKey] = Value.Bool(isOn);
    }

    private void SetMuLocomotivesGeneratorField(bool isOn, Car.LogicalEnd direction)
    {
        // Stops at the first car that isn't a locomotive, so only the unbroken run of locomotives
        // next to this one is visited.
        for (var locoToCheck = locomotive.CoupledTo(direction); locoToCheck != null && locoToCheck.IsLocomotive; locoToCheck = locoToCheck.CoupledTo(direction))
        {
            if (locoToCheck is BaseLocomotive targetLocomotive)
            {
                var muComponent = targetLocomotive.GetComponent<LocomotiveAirSystem>();
                var targetKeyValueObject = targetLocomotive.GetComponent<KeyValueObject>();
                // Only followers whose air system has MU enabled and that have a KeyValueObject
                // take part.
                if (muComponent != null && muComponent.IsMuEnabled && targetKeyValueObject != null)
                {   
                    // A follower whose own switch is on keeps its field; only followers with the
                    // switch off copy the leader's state.
                    if(!targetKeyValueObject[GeneratorFieldSwitchKey].BoolValue)
                    {
                        targetKeyValueObject[GeneratorFieldKey] = Value.Bool(isOn);
                        Debug.Log($"{targetLocomotive.name} GenFeild in sync with leader. Status: {isOn}");
                    } 
                    else 
                    {
                        Debug.Log($"{targetLocomotive.name} GenFeild is on in this locomotive, it will not respond to the leader.");
                    }
                }
            }
        }
    }

    public void ToggleGeneratorFieldSwitch()
    {
        // Flipping the stored switch lets the observer carry out the change, including the MU
        // sync.
        SetGeneratorFieldSwitch(!keyValueObject[GeneratorFieldSwitchKey].BoolValue);
    }
}
