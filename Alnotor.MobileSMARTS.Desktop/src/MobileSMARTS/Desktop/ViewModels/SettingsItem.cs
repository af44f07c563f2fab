/*
 * An editable row for one named setting. It holds the name and value as strings plus a declared
 * type, checks them through IDataErrorInfo by parsing the value as that type, and builds a
 * SettingsValueNode from them when asked. An item built from a node takes its type from the node's
 * value and starts clean. One built empty gets a generated name and starts dirty. Every property
 * change marks it dirty through DirtyObject.
 */
using System;
using System.ComponentModel;
using Alnotor.Common;
using System.Globalization;

namespace Alnotor.MobileSMARTS.Desktop.ViewModels
{
    public class SettingsItem : DirtyObject, IDataErrorInfo
    {
        SettingsValueNode _settingsValueNode;
        SettingsItemType _itemType = SettingsItemType.StringType;
        string _strName = "";
        string _strValue = "";
        /// <summary>
        /// Shared by all instances, so each new item gets a different default name:
        /// "НовоеСвойство1", then "НовоеСвойство2", and so on.
        /// </summary>
        static int _newIndex = 1;

        public SettingsItem() {
            _strName = "НовоеСвойство" + _newIndex++.ToString();
            // A new item has nothing saved yet, so it is dirty from the start.
            Dirting();
        }

        public SettingsItem(SettingsValueNode settingsValueNode) {
            _settingsValueNode = settingsValueNode;
            _strName = settingsValueNode.Name;
            _strValue = Convert.ToString(settingsValueNode.Value);
            AutoDefineType();
            // Setting the type raised a change; a loaded item has nothing unsaved yet.
            Clearing();
        }

        /// <summary>
        /// int, short and byte map to IntType, double and float to DoubleType, and bool to
        /// BoolType; anything else, including long, decimal or null, maps to StringType.
        /// </summary>
        private void AutoDefineType() {
            object value = _settingsValueNode.Value;
            if (value is int || value is short || value is byte) {
                ItemType = SettingsItemType.IntType;
            }
            else if (value is double || value is float) {
                ItemType = SettingsItemType.DoubleType;
            }
            else if (value is bool) {
                ItemType = SettingsItemType.BoolType;
            }
            else {
                ItemType = SettingsItemType.StringType;
            }
        }

        public string Name {
            get { return _strName; }
            set {
                _strName = value;
                RaisePropertyChanged(() => Name);
            }
        }

        /// <summary>
        /// Stays true until the SettingsValueNode getter first creates a node.
        /// </summary>
        public bool IsNewItem {
            get { return _settingsValueNode == null; }
        }

        public string Value {
            get { return _strValue; }
            set {
                _strValue = value;
                RaisePropertyChanged(() => Value);
            }
        }

        public SettingsItemType ItemType {
            get { return _itemType; }
            set {
                // Setting the same type again does nothing, so the item is not marked dirty for
                // it.
                if (_itemType == value)
                    return;
                _itemType = value;
                RaisePropertyChanged(() => ItemType);
                // Value is notified too, so bindings check the current text again against the new
                // type.
                RaisePropertyChanged(() => Value);
            }
        }

        public string Error {
            get { return string.Empty; }
        }

        /// <summary>
        /// Value fails only when its text does not parse as ItemType, so StringType never fails;
        /// Name fails when empty; any other column has no error. For example, IntType with "12.5"
        /// gives the integer message.
        /// </summary>
        public string this[string columnName] {
            get {
                object typedValue;
                if (columnName == "Value") {
                    if (!GetTypedValue(_strValue, out typedValue)) {
                        switch (ItemType) {
                            case SettingsItemType.IntType:
                                return "Значение не является целым числом";
                            case SettingsItemType.DoubleType:
                                return "Значение не является дробным числом";
                            case SettingsItemType.BoolType:
                                return "Значение не является занчением Да/Нет";
                            default:
                                break;
                        }
                    }
                }
                if ((columnName == "Name") && (string.IsNullOrEmpty(_strName))) {
                    return "Значение не должно быть пустым";
                }
                return null;
            }
        }

        /// <summary>
        /// IntType parses with invariant culture, allowing a sign and surrounding spaces.
        /// DoubleType first turns commas into dots, so "3,14" gives 3.14 but "1,000.5" becomes
        /// "1.000.5" and fails. BoolType accepts only "true" or "false" in any case. On failure the
        /// result is 0, 0.0 or false.
        /// </summary>
        private bool GetTypedValue(object value, out object result) {
            string strValue = value.ToString();
            bool parsed = false;
            object typedValue = null;
            switch (ItemType) {
                case SettingsItemType.IntType: {
                        int intValue = 0;
                        parsed = Int32.TryParse(strValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue);
                        typedValue = intValue;
                        break;
                    }
                case SettingsItemType.DoubleType: {
                        double doubleValue = 0;
                        string decSeparatedValue = strValue.Replace(',', '.');
                        parsed = Double.TryParse(decSeparatedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue);
                        typedValue = doubleValue;
                        break;
                    }
                case SettingsItemType.BoolType: {
                        bool boolValue = false;
                        parsed = Boolean.TryParse(strValue, out boolValue);
                        typedValue = boolValue;
                        break;
                    }
                case SettingsItemType.StringType: {
                        typedValue = strValue;
                        parsed = true;
                        break;
                    }
            }
            result = typedValue;
            return parsed;
        }

        /// <summary>
        /// Reading this property writes the current text into a node. It returns null when the text
        /// does not fit ItemType. It creates a node for a new item, makes a new node after a rename
        /// and leaves the old one unchanged, and otherwise updates the existing node's value in
        /// place.
        /// </summary>
        public SettingsValueNode SettingsValueNode {
            get {
                object typedValue;
                if (!GetTypedValue(_strValue, out typedValue))
                    //Value type error, can't convert value
                    return null;
                if (_settingsValueNode == null) {
                    _settingsValueNode = new SettingsValueNode(_strName, typedValue);
                    // Raising IsNewItem passes through the DirtyObject override, so creating the
                    // node also marks the item dirty.
                    RaisePropertyChanged(() => IsNewItem);
                }
                else if (_settingsValueNode.Name != _strName) {
                    // A node's name cannot change: a renamed item saves as a node of its new name.
                    _settingsValueNode = new SettingsValueNode(_strName, typedValue);
                }
                else {
                    _settingsValueNode.Value = typedValue;
                }
                return _settingsValueNode;
            }
        }

    }
}
