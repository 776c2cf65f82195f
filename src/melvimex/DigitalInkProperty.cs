/*
 * Keeps a source's ink strokes as bytes in WPF's saved ink format and picks the strokes visible at
 * a render time. createParamList saves the current view strokes into a DigitalInkStrokeParam.
 * readStrokeCollection parses that parameter's bytes, keeps the strokes whose time has come, and
 * remembers what it read so the next call can tell whether the visible set changed. getSetting
 * reads only the rendering check box into a new property.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Ink;

namespace melvimex {
    /// <summary> 描画時点のペイントデータ </summary>
    public class DigitalInkProperty {
        /// <summary>
        /// Filled by getSetting from the "RestrictRendering" check box.
        /// </summary>
        public bool restrictRendering;
        /// <summary> 描画時点で見えるストローク </summary>
        public DigitalInkStrokeList viewStrokeCollection = new DigitalInkStrokeList();
        /// <summary> 前回の読み込みから見えるストロークが変わったか </summary>
        public bool obtainedStrokeCollectionIsUpdated;
    }

    public class DigitalInkStrokeList : List<Stroke> {
        public StrokeCollection ConvertToStrokeCollection() {
            return new StrokeCollection(this);
        }
    }

    /// <summary>
    /// The strokes of the element in WPF's ink format (StrokeCollection.Save), each stroke
    /// carrying the time it appears at.
    /// </summary>
    public class DigitalInkStrokeParam : Param {
        /// <summary>
        /// An empty array means no strokes, and getStrokes then returns an empty collection without
        /// parsing.
        /// </summary>
        public byte[] inkData = new byte[0];

        /// <summary>
        /// This holds the array last parsed, compared by reference. Assigning a new array to
        /// inkData forces a reparse, but changing its bytes in place does not.
        /// </summary>
        private byte[] mParsedData;
        private StrokeCollection mParsed;
        internal byte[] lastReadData;
        /// <summary>
        /// Starts at -1, which no count can equal, so the first read always counts as an update.
        /// </summary>
        internal int lastReadCount = -1;

        public DigitalInkStrokeParam(string title, string name) : base(title, name) {
        }

        internal StrokeCollection getStrokes() {
            if (mParsedData != inkData) {
                mParsed = inkData.Length == 0 ? new StrokeCollection() : new StrokeCollection(new MemoryStream(inkData));
                mParsedData = inkData;
            }
            return mParsed;
        }
    }

    public static class DigitalInkPropertySetting {
        /// <summary> ストロークが現れる時刻 (Int64) </summary>
        public static readonly Guid StrokeTimeGuid = new Guid("7d9b3c1e-52a4-4e0f-9d6b-2f1c8a4e6b10");

        public static string TextTitle { get { return MessageTable.get("textDigitalInkTitle"); } }
        public const string CharCode = "Example.DigitalInk";

        public static void createParamList(ParamList list, DigitalInkProperty property) {
            list.Add(new ParamCheckBox(MessageTable.get("textRestrictRendering"), "RestrictRendering", property.restrictRendering, ""));
            var strokes = new DigitalInkStrokeParam(MessageTable.get("textDigitalInkStrokes"), "Strokes");
            // With no strokes to save, inkData stays empty rather than holding an empty saved
            // collection.
            if (property.viewStrokeCollection.Any()) {
                var stream = new MemoryStream();
                property.viewStrokeCollection.ConvertToStrokeCollection().Save(stream);
                strokes.inkData = stream.ToArray();
            }
            list.Add(strokes);
        }

        public static object getSetting(ParamList list, SourceElement source, long renderTime) {
            var property = new DigitalInkProperty();
            property.restrictRendering = ((ParamCheckBox)list.Find(p => p.Name == "RestrictRendering")).ValueNotAnimated;
            return property;
        }

        /// <summary>
        /// Collects the strokes that have appeared by the render time. They are collected when
        /// forced or when they differ from the last read.
        /// </summary>
        public static void readStrokeCollection(ParamList list, DigitalInkProperty property, bool forceRendering, long renderTime, SourceElement source) {
            var param = (DigitalInkStrokeParam)list.Find(p => p.Name == "Strokes");
            var visible = new List<Stroke>();
            foreach (var stroke in param.getStrokes()) {
                // A stroke without a time is always visible. One with a time shows once that time
                // is at or before renderTime; for example, a stroke at 2e9 is hidden at renderTime
                // 1e9.
                if (!stroke.ContainsPropertyData(StrokeTimeGuid) || (long)stroke.GetPropertyData(StrokeTimeGuid) <= renderTime) {
                    visible.Add(stroke);
                }
            }

            // A change is seen when a new array was assigned or the visible count moved, for
            // example 3 strokes to 4 as time passes.
            property.obtainedStrokeCollectionIsUpdated = param.lastReadData != param.inkData || param.lastReadCount != visible.Count;
            param.lastReadData = param.inkData;
            param.lastReadCount = visible.Count;

            if (forceRendering || property.obtainedStrokeCollectionIsUpdated) {
                // AddRange appends, so a property passed in again keeps the strokes of earlier
                // calls as well.
                property.viewStrokeCollection.AddRange(visible);
            }
        }
    }
}
