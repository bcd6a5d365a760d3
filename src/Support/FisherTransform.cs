/*
 * Computes the Fisher transform ln((1 + x) / (1 - x)) / 2 for x strictly between -1 and 1, since
 * the endpoints would take the log of 0 or divide by 0; x = 0.5 gives ln(3) / 2, about 0.549.
 */
using FlexCel.Core;
namespace Support {
    using System;
    
    internal sealed class FisherTransform : SingleNumberFunction {
        
        // Methods
        internal FisherTransform(FontIndex fontIndex, ParseContext parseContext) : 
                base(fontIndex, parseContext) {
        }
        
        protected override object Calc(double value) {
            if ((value <= -1.0) || (value >= 1.0)) {
                return FlexCel.Core.TFlxFormulaErrorValue.ErrNum;
            }
            return Math.Log((1.0 + value) / (1.0 - value)) / 2.0;
        }
    }
}
