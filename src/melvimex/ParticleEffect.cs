/*
 * Declares a sealed particle effect element with priority 90 and no category, plus static settings
 * giving its localized title and code.
 */
#region Using Directives

using System.Drawing.Drawing2D;

#endregion

namespace melvimex
{
    [EffectElementPriorityAttribute(90D)]
    [EffectElementCategoryAttribute(EffectElementCategoryKey.None)]
    public sealed partial class ParticleEffect : ParticleEffectElement
    {
    }
}

namespace melvimex
{
    public static class ParticlePropertySetting
    {
        /// <summary>
        /// Looked up from the message table on every read, not cached.
        /// </summary>
        public static string TextTitle { get { return MessageTable.get("textParticleTitle"); } }
        public const string CharCode = "DravoNia.Particle";
    }
}
