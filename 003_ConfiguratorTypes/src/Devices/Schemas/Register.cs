/*
 * Describes one register built from schema data. The constructor stores the fixed attributes and
 * substitutes an empty CalcExpressions when none is given. It then asks that expression set
 * whether anything needs evaluating. Finally it builds a RegisterMutableData template holding the
 * values that can change later: mode, value factor, bounds, digit count and connection parameter.
 * It passes the evaluation flag along so recalculation can be skipped when no expression is set.
 */
using System;
using System.ComponentModel;

namespace ConfiguratorTypes.Devices.Schemas
{
    public class Register : RegisterBase
    {
        public Register(ushort adr, string description, string name, ENRegisterType type, ENDataType dataType, bool isDefaultValueDefine, int priority = 0, int defaultValue = 0,
            CalcExpressions calculateExpressions = null, ENReverseMode revMode = ENReverseMode.None, bool alwaysValidOnWrite = false, ENRegisterMode mode = ENRegisterMode.ReadWrite,
            float valueFactor = 1, double minValue = int.MinValue, double maxValue = int.MaxValue, bool isWriteOnly = false, int fixedDigitsCount = 0, ENConnectionParam connectionParam = ENConnectionParam.None) : base(adr, description, name, isDefaultValueDefine)
        {
            Type = type;
            DataType = dataType;
            Priority = priority;
            DefaultValue = defaultValue;
            ReverseMode = revMode;
            AlwaysValidOnWrite = alwaysValidOnWrite;
            IsWriteOnly = isWriteOnly;

            // Null becomes an empty set, so later code can read every expression string without a
            // null check.
            CalculateExpressions = calculateExpressions == null ? new CalcExpressions() : calculateExpressions;

            // This must follow the line above; the flag is handed to the template so
            // RecalculateExpressions can return at once.
            IsNeedCalculation = CalculateExpressions.GetIsNeedCalc();

            MutableDataTemplate = new RegisterMutableData(this, mode, valueFactor,
                minValue,
                maxValue, fixedDigitsCount, connectionParam, IsNeedCalculation);
        }

        public CalcExpressions CalculateExpressions { get; }
        public ENRegisterType Type { get; }

        public ENDataType DataType { get; }
        public ENReverseMode ReverseMode { get; }
        public int Priority { get; }
        public int DefaultValue { get; }
        public bool IsNeedCalculation { get; }
        public bool AlwaysValidOnWrite { get; }
        public bool IsWriteOnly { get; }

        /// <summary>
        /// The RegisterMutableData copy constructor can duplicate this template, and every copy
        /// refers back to this same Register.
        /// </summary>
        public RegisterMutableData MutableDataTemplate { get; }

        public override Enum GetRegisterType()
        {
            return Type;
        }

        public class CalcExpressions
        {
            public string valueFactorExpression { get; set; } = "";
            public string maxValueExpression { get; set; } = "";
            public string minValueExpression { get; set; } = "";
            public string defaultValueExpression { get; set; } = "";
            public string accessModeExpression { get; set; } = "";
            public string userMethodOnChange { get; set; } = "";

            /// <summary>
            /// userMethodOnChange is not checked, so a register with only an on-change method
            /// reports false. Example: only maxValueExpression set to "10" gives true.
            /// </summary>
            public bool GetIsNeedCalc()
            {
                if (valueFactorExpression.Length > 0) return true;
                if (maxValueExpression.Length > 0) return true;
                if (minValueExpression.Length > 0) return true;
                if (defaultValueExpression.Length > 0) return true;
                if (accessModeExpression.Length > 0) return true;
                return false;
            }
        }
    }
}
