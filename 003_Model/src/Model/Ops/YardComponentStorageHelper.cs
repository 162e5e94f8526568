/*
 * Keeps the hump sorter's settings and progress in a key-value object registered with StateManager
 * under the given id; values live in that object rather than in fields. Each scalar property uses
 * one key. Integers per area, industry and track share one dictionary under "SortModInts", with
 * the prefixes "a.", "i." and "t.". Loadouts save that dictionary to a versioned JSON file and
 * load it back, converting older formats, and cleanup converts older id-prefixed keys. Every
 * property write requires Engineer authorization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.AccessControl;
using Game.Messages;
using Game.State;
using KeyValue.Runtime;
using UI.EngineControls;
using UnityEngine;
using Model;
using UI.Common;
using System.IO;
using Track;
using Newtonsoft.Json;
using RollingStock;
using Network;

namespace Model.Ops
{
    public class YardComponentStorageHelper : IPropertyAccessControlDelegate
    {
        readonly IKeyValueObject _keyValueObject;

        readonly string _id;

        /// <summary>
        /// The local version: loaded loadouts are compared with it, and saved loadouts are stamped
        /// with it.
        /// </summary>
        YSV ver;

        /// <summary>
        /// Registers the object under identifier, with this instance as its write-access delegate;
        /// Dispose removes the registration.
        /// </summary>
        public YardComponentStorageHelper(IKeyValueObject keyValueObject, string identifier, YSV v)
        {
            _keyValueObject = keyValueObject;
            _id = identifier;
            ver = v;

            StateManager.Shared.RegisterPropertyObject(_id, keyValueObject, this);
        }

        public void Dispose()
        {
            // Does nothing when StateManager.Shared is null.
            if (!(StateManager.Shared != null)) return;
            StateManager.Shared.UnregisterPropertyObject(_id);
        }

        /// <summary>
        /// Returns null when no id is stored, when the id matches no car, or when the car is not a
        /// locomotive. The setter ignores null and non-locomotives, so the stored selection cannot
        /// be cleared through it.
        /// </summary>
        public BaseLocomotive SelectedLoco
        {
            get
            {
                if (_keyValueObject["SortModDefLoco"].IsNull) return null;
                TrainController.Shared.TryGetCarForId(_keyValueObject["SortModDefLoco"].StringValue, out Car car);
                if (car != null) if (car.IsLocomotive) return (BaseLocomotive)car;
                return null;
            }
            set
            {
                if (value == null) return;
                else
                {
                    if (value.IsLocomotive)
                    {
                        _keyValueObject["SortModDefLoco"] = value.id;
                    }
                }
            }
        }

        /// <summary>
        /// Setting null writes a null value, which the getter then reports as null.
        /// </summary>
        public Car LastCar
        {
            get
            {
                if (_keyValueObject["SortModLastCar"].IsNull) return null;
                TrainController.Shared.TryGetCarForId(_keyValueObject["SortModLastCar"].StringValue, out Car car);
                return car;
            }
            set
            {
                if (value == null)
                {
                    _keyValueObject["SortModLastCar"] = (Value)(string)null;
                }
                else _keyValueObject["SortModLastCar"] = value.id;
            }
        }

        /// <summary>
        /// Stored as a bool: true for F, false for R. Assigning null is ignored, so the previous
        /// end is kept.
        /// </summary>
        public Car.End? LastCarEnd
        {
            get
            {
                if (_keyValueObject["SortModLastCarEnd"].IsNull) return null;
                else return (_keyValueObject["SortModLastCarEnd"].BoolValue == true) ? Car.End.F : Car.End.R;
            }
            set
            {
                if (value == null) return;
                else _keyValueObject["SortModLastCarEnd"] = Value.Bool(value == Car.End.F);
            }
        }

        /// <summary>
        /// DefaultSpan, CutLength and Mode read as 0 until they are first written.
        /// </summary>
        public int DefaultSpan
        {
            get
            {
                return _keyValueObject["SortModDefSpan"].IsNull ? 0 : (int)_keyValueObject["SortModDefSpan"];
            }
            set
            {
                _keyValueObject["SortModDefSpan"] = Value.Int(value);
            }
        }

        public int CutLength
        {
            get
            {
                return _keyValueObject["SortModCutLength"].IsNull ? 0 : (int)_keyValueObject["SortModCutLength"];
            }
            set
            {
                _keyValueObject["SortModCutLength"] = Value.Int(value);
            }
        }

        public int Mode
        {
            get
            {
                return _keyValueObject["SortModMode"].IsNull ? 0 : (int)_keyValueObject["SortModMode"];
            }
            set
            {
                _keyValueObject["SortModMode"] = Value.Int(value);
            }
        }

        /// <summary>
        /// Example: SetAreaInt("yard", 3) stores 3 under "a.yard" in the shared dictionary, and
        /// GetAreaInt("yard") reads 3 back.
        /// </summary>
        public int GetAreaInt(string id)
        {
            string code = "a." + id;
            return this.GetInt(code);
        }

        public void SetAreaInt(string id, int i)
        {
            string code = "a." + id;
            SetInt(code, i);
        }

        public int GetIndustryInt(string id)
        {
            string code = "i." + id;
            return this.GetInt(code);
        }

        public void SetIndustryInt(string id, int i)
        {
            string code = "i." + id;
            SetInt(code, i);
        }

        public int GetTrackInt(string id)
        {
            string code = "t." + id;
            return this.GetInt(code);
        }

        public void SetTrackInt(string id, int i)
        {
            string code = "t." + id;
            SetInt(code, i);
        }

        /// <summary>
        /// Returns 0 when either the dictionary or the entry is missing, so an unset value and a
        /// zero look the same.
        /// </summary>
        int GetInt(string id)
        {
            string name = "SortModInts";
            int num;
            if (_keyValueObject[name].IsNull)
            {
                num = 0;
            }
            else
            {
                Value val = _keyValueObject[name];
                num = ((val.DictionaryValue.Keys.Contains(id)) ? ((int)_keyValueObject[name].DictionaryValue[id]) : 0);
            }
            return num;
        }

        /// <summary>
        /// Copies the current dictionary, changes one entry and writes the whole copy back as a new
        /// value of the key.
        /// </summary>
        void SetInt(string id, int i)
        {
            string name = "SortModInts";
            Dictionary<string, Value> val;
            if (_keyValueObject[name].IsNull)
                val = new Dictionary<string, Value>();
            else
                val = new Dictionary<string, Value>((IDictionary<string, Value>)_keyValueObject[name].DictionaryValue);
            val[id] = i;
            _keyValueObject[name] = Value.Dictionary((IReadOnlyDictionary<string, Value>)val);
        }

        /// <summary>
        /// Replaces the whole shared dictionary with a JSON map of ints. In that map, "major",
        /// "minor" and "sub" give the loadout's version, with 0 for any that are missing, and every
        /// other key is a stored value. Errors are broadcast, but a missing directory returns with
        /// no message.
        /// </summary>
        public void LoadLoadout(string path, string cname)
        {
            if (!Directory.Exists(Path.GetDirectoryName(path))) return;
            try
            {
                string text = File.ReadAllText(path);
                Dictionary<string, int> dict = JsonConvert.DeserializeObject<Dictionary<string, int>>(text);
                if (dict == null)
                {
                    Multiplayer.Broadcast(cname + ": Error while loading Loadout. Parsed dictionary from file is null");
                    return;
                }
                else
                {
                    Dictionary<string, Value> new_dict = new Dictionary<string, Value>();
                    int major = 0;
                    int minor = 0;
                    int sub = 0;
                    foreach (string k in dict.Keys)
                    {
                        if (k == "major")
                        {
                            major = dict[k];
                            continue;
                        }
                        if (k == "minor")
                        {
                            minor = dict[k];
                            continue;
                        }
                        if (k == "sub")
                        {
                            sub = dict[k];
                            continue;
                        }
                        else new_dict.Add(k, Value.Int(dict[k]));
                    }
                    YSV loadoutVer = new YSV(major, minor, sub);
                    // A loadout stamped with a higher version than ver is refused.
                    if (ver.lowerThan(loadoutVer))
                    {
                        Multiplayer.Broadcast(cname + ": Loadout not loaded. Loadout is newer than local mod version");
                        return;
                    }
                    // In older loadouts, including ones without version keys, every key starting
                    // with "i" has a nonzero value raised by one and a zero value dropped; for
                    // example, "i.yard": 2 becomes 3.
                    if (loadoutVer.lowerThan(new YSV(1, 9, 0)))
                    {
                        Dictionary<string, Value> pre190_loaded_values = new Dictionary<string, Value>();
                        foreach (string key in new_dict.Keys)
                        {
                            if (key.StartsWith("i", StringComparison.Ordinal))
                            {
                                if ((int)new_dict[key] != 0) pre190_loaded_values.Add(key, Value.Int(new_dict[key].IntValue + 1));
                                continue;
                            }
                            pre190_loaded_values.Add(key, Value.Int(new_dict[key].IntValue));
                        }
                        Multiplayer.Broadcast(cname + ": Converted values from a pre 1.9.0 Loadout");
                        new_dict = pre190_loaded_values;
                    }
                    _keyValueObject["SortModInts"] = Value.Dictionary((IReadOnlyDictionary<string, Value>)new_dict);
                    Multiplayer.Broadcast(cname + ": Successfuly loaded Loadout");
                }
                
            }
            catch (Exception ex)
            {
                Multiplayer.Broadcast(cname + ": Could not load Loadout: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes only nonzero values plus the three version keys to
        /// Mods/YardSort/Loadouts/&lt;filename&gt;.json, relative to the working directory,
        /// creating the folder if needed. A name containing any listed character is refused with a
        /// toast.
        /// </summary>
        public void SaveLoadout(string filename, string cname)
        {
            List<char> except = new List<char> { '/', '\\', '?', ':', '*', '<', '>', '|', '"' };
            foreach (char c in except)
            {
                if (filename.Contains(c))
                {
                    Toast.Present("Name contains a forbidden char (/,\\,?,:,*,<,>,|,\")", ToastPosition.Middle);
                    return;
                }
            }
            string name = "SortModInts";
            // Nothing is saved while the dictionary key has never been written.
            if (!_keyValueObject[name].IsNull)
            {
                IReadOnlyDictionary<string, Value> values = _keyValueObject[name].DictionaryValue;
                Dictionary<string, int> dict = new Dictionary<string, int>();
                foreach (string key in values.Keys)
                {
                    if (values[key].IntValue != 0)
                    {
                        dict.Add(key, values[key].IntValue);
                    }
                }
                dict.Add("major", ver.major);
                dict.Add("minor", ver.minor);
                dict.Add("sub", ver.sub);
                string path = Path.Combine("Mods", "YardSort", "Loadouts", filename + ".json");
                if (!Directory.Exists(Path.GetDirectoryName(path))) Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(dict));
                Multiplayer.Broadcast(cname + ": Successfuly saved Loadout " + filename);
            }
            else
            {
                Multiplayer.Broadcast(cname + ": Loadout saving failed. Is it still on default?");
            }

        }

        /// <summary>
        /// Every key, whatever its name, needs the Engineer requirement to be written.
        /// </summary>
        public AuthorizationRequirement AuthorizationRequirementForPropertyWrite(string key)
        {
            return AuthorizationRequirement.Engineer;
        }

        /// <summary>
        /// Explicit interface form of the method above, wrapping its result.
        /// </summary>
        AuthorizationRequirementInfo IPropertyAccessControlDelegate.AuthorizationRequirementForPropertyWrite(string key)
        {
            return new AuthorizationRequirementInfo(this.AuthorizationRequirementForPropertyWrite(key));
        }

        /// <summary>
        /// Converts keys of the form "&lt;id&gt;.a.&lt;area&gt;" and
        /// "&lt;id&gt;.i.&lt;industry&gt;" into the shared "a." and "i." forms. A nonzero old value
        /// is copied only when the new key does not exist yet, and the old key is always removed;
        /// for example, "&lt;id&gt;.i.yard": 2 with no "i.yard" becomes "i.yard": 2. The dictionary
        /// is written back even when nothing changed.
        /// </summary>
        public void cleanup(List<Area> areaList, List<List<Industry>> industryList, List<List<List<IIndustryTrackDisplayable>>> trackList, string cname)
        {
            bool converted = false;
            string name = "SortModInts";
            if (_keyValueObject[name].IsNull) return;
            Dictionary<string, KeyValue.Runtime.Value> values = new Dictionary<string, KeyValue.Runtime.Value>((IDictionary<string, Value>)_keyValueObject[name].DictionaryValue);
            foreach (Model.Ops.Area area in areaList)
            {
                if (values.Keys.Contains(_id + ".a." + area.identifier))
                {
                    if ((int)values[_id + ".a." + area.identifier] != 0 && !values.Keys.Contains("a." + area.identifier)) values.Add("a." + area.identifier, values[_id + ".a." + area.identifier]);
                    values.Remove(_id + ".a." + area.identifier);
                    converted = true;
                }
                
            }
            foreach (List<Industry> industries in industryList)
            {
                foreach (Industry industry in industries)
                {
                    if (values.Keys.Contains(_id + ".i." + industry.identifier))
                    {
                        if ((int)values[_id + ".i." + industry.identifier] != 0 && !values.Keys.Contains("i." + industry.identifier)) values.Add("i." + industry.identifier, values[_id + ".i." + industry.identifier]);
                        values.Remove(_id + ".i." + industry.identifier);
                        converted = true;
                    }
                }
            }
            _keyValueObject[name] = Value.Dictionary((IReadOnlyDictionary<string, Value>)values);
            if (converted) Multiplayer.Broadcast(cname + ": Converted stored values");
        }
    }
}
