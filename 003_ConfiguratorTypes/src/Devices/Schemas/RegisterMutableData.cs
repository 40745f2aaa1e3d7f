/*
 * Holds a register's run-time values, some changeable and some fixed. Mode, value factor and
 * min/max bounds can change; digit count and connection parameter are fixed. Register builds one
 * as a template, and the copy constructor duplicates an instance with the same Register and
 * calculation flag. RecalculateExpressions evaluates the register's expression strings through a
 * Calculation and overwrites the matching values. When a result cannot be converted, it falls back
 * to a default. IsValueInBounds checks a value against whatever bounds are current.
 */
using System;

namespace ConfiguratorTypes.Devices.Schemas
{
    public class RegisterMutableData
    {
        /// <summary>
        /// Taken from the owning Register's IsNeedCalculation; it lets RecalculateExpressions skip
        /// all evaluation when no expression is set.
        /// </summary>
        private readonly bool _isNeedCalculation;
        public RegisterMutableData(RegisterMutableData mutableData) :
            this(mutableData.Register,
                mutableData.Mode,
                mutableData.ValueFactor,
                mutableData.MinValue,
                mutableData.MaxValue,
                mutableData.FixedDigitsCount,
                mutableData.ConnectionParam,
                mutableData._isNeedCalculation)
        { }


        public RegisterMutableData(Register register, ENRegisterMode mode,
            float valueFactor = 1,
            double minValue = int.MinValue,
            double maxValue = int.MaxValue,
            int fixedDigitsCount = 0,
            ENConnectionParam connectionParam = ENConnectionParam.None,
            bool isNeedCalculation = false)
        {
            Register = register;
            Mode = mode;
            ValueFactor = valueFactor;
            MinValue = minValue;
            MaxValue = maxValue;
            FixedDigitsCount = fixedDigitsCount;
            ConnectionParam = connectionParam;
            _isNeedCalculation = isNeedCalculation;
        }

        public Register Register { get; }
        public ENConnectionParam ConnectionParam { get; }

        public ENRegisterMode Mode { get; private set; }
        public int FixedDigitsCount { get; }
        public double MaxValue { get; private set; }
        public double MinValue { get; private set; }
        public float ValueFactor { get; private set; }

        /// <summary>
        /// Each bound is widened by 0.00001, so tiny rounding differences do not reject a value at
        /// the edge. With MaxValue 10, 10.000005 passes and 10.00002 fails.
        /// </summary>
        public bool IsValueInBounds(double formattedVal)
        {
            double epsilon = 0.00001;
            if (formattedVal < (MinValue - epsilon))
            {
                return false;
            }

            if (formattedVal > (MaxValue + epsilon))
            {
                return false;
            }

            return true;
        }

        public void RecalculateExpressions(Calculation calc)
        {
            if (!_isNeedCalculation)
            {
                return;
            }

            if (Register.CalculateExpressions.valueFactorExpression.Length > 0)
            {
                // Execute runs outside the try, so an exception from the evaluation itself
                // propagates; only a failed conversion falls back to 1.
                object res = calc.Execute(Register.CalculateExpressions.valueFactorExpression);
                try
                {
                    ValueFactor = Convert.ToSingle(res);
                }
                catch
                {
                    ValueFactor = 1;
                }
            }

            if (Register.CalculateExpressions.accessModeExpression.Length > 0)
            {
                object accs = calc.Execute(Register.CalculateExpressions.accessModeExpression);
                try
                {
                    string accsStr = Convert.ToString(accs);
                    // Case and surrounding spaces are ignored, so " ReadWrite " gives ReadWrite.
                    // Any other text, including an empty result, leaves Mode unchanged.
                    if (accsStr.Trim().ToLower() == "read")
                    {
                        Mode = ENRegisterMode.Read;
                    }

                    if (accsStr.Trim().ToLower() == "readwrite")
                    {
                        Mode = ENRegisterMode.ReadWrite;
                    }
                }
                catch
                {
                    // A conversion failure falls back to the more restrictive Read mode.
                    Mode = ENRegisterMode.Read;
                }
            }

            if (Register.CalculateExpressions.minValueExpression.Length > 0)
            {
                object minV = calc.Execute(Register.CalculateExpressions.minValueExpression);
                try
                {
                    // The result passes through float before being stored as double, so 16777217
                    // becomes 16777216.
                    MinValue = Convert.ToSingle(minV);
                }
                catch
                {
                    // Same default as the constructor's minValue, so a failed expression restores
                    // the unbounded lower limit.
                    MinValue = int.MinValue;
                }
            }

            if (Register.CalculateExpressions.maxValueExpression.Length > 0)
            {
                object maxV = calc.Execute(Register.CalculateExpressions.maxValueExpression);
                try
                {
                    MaxValue = Convert.ToSingle(maxV);
                }
                catch
                {
                    // Likewise restores the constructor's default upper limit.
                    MaxValue = int.MaxValue;
                }
            }
        }

        /// <summary>
        /// Runs the on-change expression on every call, with no check that it is set, and discards
        /// the result.
        /// </summary>
        public void CalculateOnChange(Calculation calc)
        {
            calc.Execute(Register.CalculateExpressions.userMethodOnChange);
        }
    }
}
