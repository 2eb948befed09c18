/*
 * Defines the row types shown in a property grid. Each pairs a display key with a value, a
 * ToDisplayableString rendering and an OrderNumber that SortParamDatas in the base provider sorts
 * by. Name, size, dimension and resolution carry fixed orders 0, 1, 7 and 8. The other rows take
 * the order chosen by their caller; the providers use 2 to 6 for dates and users and 9 for the
 * description.
 */
using System;
using aux;
using cde.util;
using UnityEngine;
using UserData = services.AccountController;

namespace paramData
{
    /// <summary>
    /// Order 0 keeps the name first after sorting.
    /// </summary>
    public class ParamDataName : IParamData
    {
        public string Value { get; set; }

        public string Key => UserText.Name;
        public int OrderNumber => 0;

        public ParamDataName(string name)
        {
            Value = name;
        }

        public string ToDisplayableString()
        {
            return Value;
        }
    }

    /// <summary>
    /// Value may be null or empty when its provider forces the row, as it does for descriptions.
    /// </summary>
    public class ParamDataString : IParamData
    {
        public string Value { get; set; }
        public string Key { get; set; }
        public int OrderNumber { get; private set; }

        public ParamDataString(string key, string value, int order)
        {
            Key = key;
            Value = value;
            OrderNumber = order;
        }

        public string ToDisplayableString()
        {
            return Value;
        }
    }

    public class ParamDataSize : IParamData
    {
        public long Value { get; set; }

        public string Key => UserText.Size;
        public int OrderNumber => 1;

        public ParamDataSize(long size)
        {
            Value = size;
        }

        public string ToDisplayableString()
        {
            return TypeHelper.size2string(Value);
        }
    }

    public class ParamDataDateTime : IParamData
    {
        public DateTime Value { get; set; }
        public string Key { get; private set; }
        public int OrderNumber { get; private set; }

        /// <summary>
        /// Stored in local time at construction: a UTC value is converted, an Unspecified one is
        /// treated as UTC, and a Local one is kept.
        /// </summary>
        public ParamDataDateTime(string key, DateTime dateTime, int order)
        {
            Key = key;
            Value = dateTime.ToLocalTime();
            OrderNumber = order;
        }

        public string ToDisplayableString()
        {
            return CDEDateTimeFormatter.ToCDEDateTimeString(Value);
        }
    }


    public class ParamDataUserName : IParamData
    {
        private readonly string name;
        private readonly string email;

        public string Key { get; private set; }
        public int OrderNumber { get; private set; }

        /// <summary>
        /// Email is optional and serves as the lookup key when resolving a display name.
        /// </summary>
        public ParamDataUserName(string key, string name, int order, string email = null)
        {
            this.name = name;
            this.email = email;
            Key = key;
            OrderNumber = order;
        }

        /// <summary>
        /// Resolved on each call, so the text follows whatever the account controller knows now. If
        /// resolving fails, it falls back to the stored name, then the email, then "-".
        /// </summary>
        public string ToDisplayableString()
        {
            if (!Singleton<UserData>.Instance.TryResolveUserName(email, out var userName))
                userName = this.name ?? email ?? "-";
            return userName;
        }
    }


    public class ParamDataDimension : IParamData
    {
        public string Key => UserText.Dimension;

        public Vector2Int Value { get; set; }

        public int OrderNumber => 7;

        public ParamDataDimension(int width, int height)
        {
            Value = new Vector2Int(width, height);
        }

        public string ToDisplayableString()
        {
            // Width then height, so 1920 by 1080 gives "1920x1080".
            return $"{Value.x}x{Value.y}";
        }
    }

    public class ParamDataResolution : IParamData
    {
        public string Key => UserText.Resolution;

        public Vector2Int Value { get; set; }

        public int OrderNumber => 8;

        public ParamDataResolution(int width, int height)
        {
            Value = new Vector2Int(width, height);
        }

        public string ToDisplayableString()
        {
            return $"{Value.x}x{Value.y}";
        }
    }
}
