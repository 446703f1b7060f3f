/*
 * Declares the contract between the panel's commands and the host application, the data objects
 * that cross it, and a fallback implementation. The result and request classes are plain field
 * bags with no behavior: the bridge implementation fills the results and the commands read them.
 * Request values such as heights, thicknesses, tolerances and counter ranges travel as strings, so
 * parsing belongs to the implementation. NullHostBridge answers GetHostInfo with a placeholder
 * that explains the missing reference and throws InvalidOperationException from every other
 * member, so callers must be ready to catch it.
 */
using System;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed class HostInfo
    {
        public string AppName;
        public string Version;
        public string DocumentName;
        public string Units;
        /// <summary>
        /// Starts at -1 so an unfilled count can be told apart from an empty selection of 0.
        /// </summary>
        public int SelectionCount = -1;
        /// <summary>
        /// Filled when the bridge cannot supply real host data; NullHostBridge.GetHostInfo sets it
        /// to explain why.
        /// </summary>
        public string BridgeError;
    }

    internal sealed class HelloShapesResult
    {
        public string RectName;
        public string TextName;
        public double RectWidth;
        public double RectHeight;
        public string DocUnit;
    }

    internal sealed class GeometryProbeResult
    {
        public string LayerName;
        public string RectName;
        public string MarkName;
        public string TextName;
        public string DocUnit;
        public double PageX;
        public double PageY;
        public double PageWidth;
        public double PageHeight;
        public double RectLeft;
        public double RectBottom;
        public double RectRight;
        public double RectTop;
        public double HpglFrameX;
        public double HpglFrameY;
        public string Notes;
    }

    /// <summary>
    /// Shared result type of WriteGeometryDtProbe, WriteSelectionDtProbe and
    /// WriteLatestFcLayerDtProbe.
    /// </summary>
    internal sealed class GeometryDtProbeResult
    {
        public string OutputRoot;
        public string JobId;
        public string HpglPath;
        public string InfoPath;
        public string SourceLayer;
        public double JsX;
        public double JsY;
        public int CommandCount;
        public int ContourCount;
        public string Notes;
    }

    internal sealed class FcLayerProbeResult
    {
        public string LayerName;
        public int MovedCount;
        public int StyledCount;
        public double OutlineWidthMm;
        public bool SpotAttempted;
        public bool SpotApplied;
        public string Notes;
    }

    /// <summary>
    /// Holds the same three strings that GetCounter and ResetCounter take as separate parameters.
    /// </summary>
    internal sealed class CounterRequest
    {
        public string DtPath;
        public string RangeStart;
        public string RangeEnd;
    }

    internal sealed class CounterResult
    {
        public int LastId;
        public int NextId;
    }

    /// <summary>
    /// Every field is a string, even numeric ones like Height, Thickness and CurveToleranceMm, so
    /// this class does no parsing or validation of its own.
    /// </summary>
    internal sealed class DesignerGenerateRequest
    {
        public string Height;
        public string Thickness;
        public string DtPath;
        public string RangeStart;
        public string RangeEnd;
        public string MarkShape;
        public string CurveToleranceMm;
    }

    /// <summary>
    /// Mirrors the file and contour fields of GeometryDtProbeResult but carries Id in place of
    /// OutputRoot and JobId.
    /// </summary>
    internal sealed class DesignerGenerateResult
    {
        public int Id;
        public string HpglPath;
        public string InfoPath;
        public string SourceLayer;
        public double JsX;
        public double JsY;
        public int CommandCount;
        public int ContourCount;
        public string Notes;
    }

    internal sealed class OperatorPatchResult
    {
        public int Id;
        public string HpglPath;
        /// <summary>
        /// Copy counts come back as ints although ExecuteOperator receives them as strings.
        /// </summary>
        public int CopiesRed;
        public int CopiesCyan;
        public bool Reset;
        public bool Skipped;
    }

    internal sealed class SpotColorProbe
    {
        /// <summary>
        /// Typed as object so the probe can hold a host color without this file referencing any
        /// Corel type.
        /// </summary>
        public object Color;
        public bool Applied;
        public bool IsMirevik;
        public string Method;
        public string Detail;
    }

    /// <summary>
    /// Lets the panel's commands (<see cref="Bridge.HostCommands"/>) talk to the running
    /// CorelDRAW application without coupling to a specific Corel object model.
    /// <see cref="CorelHostBridge"/> is the implementation backed by a live application reference.
    /// </summary>
    internal interface IHostBridge
    {
        /// <summary>
        /// The only member that NullHostBridge answers without throwing.
        /// </summary>
        HostInfo GetHostInfo();

        HelloShapesResult CreateHelloShapes(string text, string accentHex);

        GeometryProbeResult RunGeometryProbe(string label, string accentHex);

        GeometryDtProbeResult WriteGeometryDtProbe();

        GeometryDtProbeResult WriteSelectionDtProbe();

        GeometryDtProbeResult WriteLatestFcLayerDtProbe();

        FcLayerProbeResult CreateFcLayerFromSelection();

        CounterResult GetCounter(string dtPath, string rangeStart, string rangeEnd);

        CounterResult ResetCounter(string dtPath, string rangeStart, string rangeEnd);

        DesignerGenerateResult GenerateDesigner(DesignerGenerateRequest request);

        /// <summary>
        /// Copy counts arrive as strings; the parameter order is cyan then red, the reverse of the
        /// field order in OperatorPatchResult.
        /// </summary>
        OperatorPatchResult ExecuteOperator(string operatorId, string copiesCyan, string copiesRed, string dtPath);

        OperatorPatchResult ResetActiveOperator(string operatorId, string dtPath);
    }

    /// <summary>
    /// Compatibility bridge used when no explicit host reference is supplied.
    /// Implements the full <see cref="IHostBridge"/> surface by throwing
    /// <see cref="InvalidOperationException"/> (or returning a placeholder
    /// <see cref="HostInfo"/>) that explains the missing host reference.
    /// </summary>
    internal sealed class NullHostBridge : IHostBridge
    {
        /// <summary>
        /// May be null; GetHostInfo uses it to choose between two BridgeError messages.
        /// </summary>
        private readonly string _reason;

        /// <summary>
        /// Chains to the reason constructor with null, which later yields the missing-reference
        /// message.
        /// </summary>
        public NullHostBridge() : this(null)
        {
        }

        public NullHostBridge(string reason)
        {
            _reason = reason;
        }

        public HostInfo GetHostInfo()
        {
            // A null or empty reason gives the message about a missing Corel.Application
            // reference; any other reason is appended after a fixed prefix, so the factory's
            // reason "CorelHostBridge ctor failed: X" produces "ROT lookup failed. Last:
            // CorelHostBridge ctor failed: X". SelectionCount is -1 to mark the count as unknown.
            return new HostInfo
            {
                AppName = "CorelDRAW",
                Version = "unknown",
                DocumentName = "<no host reference>",
                Units = "-",
                SelectionCount = -1,
                BridgeError = string.IsNullOrEmpty(_reason)
                    ? "LauncherStrip was constructed without a Corel.Application reference."
                    : "ROT lookup failed. Last: " + _reason
            };
        }

        /// <summary>
        /// This and every later member throw InvalidOperationException with a message naming the
        /// blocked operation; none reads its arguments or touches any state.
        /// </summary>
        public HelloShapesResult CreateHelloShapes(string text, string accentHex)
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot create shapes: no live VGApplication reference.");
        }

        public GeometryProbeResult RunGeometryProbe(string label, string accentHex)
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot run geometry probe: no live VGApplication reference.");
        }

        public GeometryDtProbeResult WriteGeometryDtProbe()
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot write DT probe: no live VGApplication reference.");
        }

        public GeometryDtProbeResult WriteSelectionDtProbe()
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot write selection DT probe: no live VGApplication reference.");
        }

        public GeometryDtProbeResult WriteLatestFcLayerDtProbe()
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot write FC layer DT probe: no live VGApplication reference.");
        }

        public FcLayerProbeResult CreateFcLayerFromSelection()
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot create FC layer: no live VGApplication reference.");
        }

        /// <summary>
        /// Counter reads fail too, so no counter value is available without a live host.
        /// </summary>
        public CounterResult GetCounter(string dtPath, string rangeStart, string rangeEnd)
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot read counter: no live VGApplication reference.");
        }

        public CounterResult ResetCounter(string dtPath, string rangeStart, string rangeEnd)
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot reset counter: no live VGApplication reference.");
        }

        public DesignerGenerateResult GenerateDesigner(DesignerGenerateRequest request)
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot generate Designer output: no live VGApplication reference.");
        }

        public OperatorPatchResult ExecuteOperator(string operatorId, string copiesCyan, string copiesRed, string dtPath)
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot execute Operator command: no live VGApplication reference.");
        }

        /// <summary>
        /// Last member; like ExecuteOperator it throws before using operatorId or dtPath.
        /// </summary>
        public OperatorPatchResult ResetActiveOperator(string operatorId, string dtPath)
        {
            throw new InvalidOperationException(
                "NullHostBridge cannot reset Operator command: no live VGApplication reference.");
        }
    }
}
