#region Using Directives

using System.Drawing.Drawing2D;

using EffectSdk;
using utilities;

using Vector = EffectSdk.Vector;
using DocCore = melvimex.DocCore;

#endregion

namespace melvimex
{
    [EffectElementPriorityAttribute(90D)]
    [EffectElementCategoryAttribute(EffectElementCategoryKey.None)]
    public sealed partial class ParticleEffect : ParticleEffectElement
    {
        /// <summary>
        /// Holds this element's resource data; nothing in this part of the class assigns or reads
        /// it.
        /// </summary>
        private ParticleEffectElementResource effectResource;
    }
}
