/*
 * Computes the inverse Fisher transform, (e^(2y) - 1) / (e^(2y) + 1), which equals tanh(y); y = 0
 * gives 0.
 */
using FlexCel.Core;
namespace Support {
    using System;
    
    internal sealed class FisherInverse : SingleNumberFunction {
        
        // Methods
        internal FisherInverse(FontIndex fontIndex, ParseContext parseContext) : 
                base(fontIndex, parseContext) {
        }
        
        protected override object Calc(double value) {
            double exponential = Math.Exp(2.0 * value);
            return ((exponential - 1.0) / (exponential + 1.0));
        }
    }
}
