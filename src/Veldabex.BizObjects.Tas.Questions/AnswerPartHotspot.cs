/*
 * An empty serializable class with only a parameterless constructor.
 */
using System;

namespace Veldabex.BizObjects.Tas.Questions
{
    [Serializable]
    public class AnswerPartHotspot
    {
        public AnswerPartHotspot()
        {
        }

    }
}
