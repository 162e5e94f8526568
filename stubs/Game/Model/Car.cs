// Stand-in for the game's car: identity, definition, weight and the cars coupled at each end.
using System.Collections.Generic;
using KeyValue.Runtime;
using Model.Definition;
using Model.Definition.Data;
using UnityEngine;

namespace Model
{
    public readonly struct CarIdent
    {
        public readonly string ReportingMark;
        public readonly string RoadNumber;

        public CarIdent(string reportingMark, string roadNumber = "")
        {
            ReportingMark = reportingMark;
            RoadNumber = roadNumber;
        }

        public override string ToString() => $"{ReportingMark} {RoadNumber}";
    }

    public class Car : MonoBehaviour
    {
        public enum LogicalEnd
        {
            A,
            B
        }

        private Car? _coupledA;
        private Car? _coupledB;

        public string id { get; set; } = "";

        public CarIdent Ident { get; set; }

        public string DisplayName => Ident.ToString();

        public TypedContainerItem<CarDefinition> DefinitionInfo { get; set; } = null!;

        public CarDefinition Definition => DefinitionInfo.Definition;

        /// <summary>Weight in pounds.</summary>
        public float Weight => Definition.WeightEmpty;

        public Car? CoupledTo(LogicalEnd end) => end == LogicalEnd.A ? _coupledA : _coupledB;

        /// <summary>Couples this car's end to another car's end (the host does this from the world's consists).</summary>
        public void CoupleTo(LogicalEnd end, Car other, LogicalEnd otherEnd)
        {
            SetCoupled(end, other);
            other.SetCoupled(otherEnd, this);
        }

        private void SetCoupled(LogicalEnd end, Car? other)
        {
            if (end == LogicalEnd.A)
            {
                _coupledA = other;
            }
            else
            {
                _coupledB = other;
            }
        }

        private LogicalEnd EndCoupledTo(Car other) => _coupledA == other ? LogicalEnd.A : LogicalEnd.B;

        private static LogicalEnd Opposite(LogicalEnd end) => end == LogicalEnd.A ? LogicalEnd.B : LogicalEnd.A;

        /// <summary>Every car of this car's consist, from the outermost car on the given end's side.</summary>
        public IEnumerable<Car> EnumerateCoupled(LogicalEnd fromEnd = LogicalEnd.A)
        {
            Car end = this;
            LogicalEnd outward = fromEnd;
            while (end.CoupledTo(outward) is { } next && next != this)
            {
                outward = Opposite(next.EndCoupledTo(end));
                end = next;
            }
            Car? current = end;
            LogicalEnd inward = Opposite(outward);
            while (current != null)
            {
                yield return current;
                Car? next = current.CoupledTo(inward);
                if (next == null || next == end)
                {
                    yield break;
                }
                inward = Opposite(next.EndCoupledTo(current));
                current = next;
            }
        }

        public KeyValueObject KeyValueObject { get; internal set; } = null!;
    }

    public class BaseLocomotive : Car
    {
    }

    public class DieselLocomotive : BaseLocomotive
    {
    }

    public class SteamLocomotive : BaseLocomotive
    {
    }
}
