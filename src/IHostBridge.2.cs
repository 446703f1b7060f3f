namespace Mirevik.Corel.PanelLauncher
{
    // Facciata applicativa verso Corel.
    internal interface IHostBridge
    {
        /// <summary>
        /// Each operation returns a result object for the page instead of raw host objects.
        /// </summary>
        HostInfo GetHostInfo();
        HelloShapesResult CreateHelloShapes(string text, string accentHex);
        GeometryProbeResult RunGeometryProbe(string label, string accentHex);
        GeometryDtProbeResult WriteGeometryDtProbe();
        GeometryDtProbeResult WriteSelectionDtProbe();
        GeometryDtProbeResult WriteLatestFcLayerDtProbe();
        FcLayerProbeResult CreateFcLayerFromSelection();
        /// <summary>
        /// Counter reads and resets both take the same dtPath and start/end range strings.
        /// </summary>
        CounterResult GetCounter(string dtPath, string rangeStart, string rangeEnd);
        CounterResult ResetCounter(string dtPath, string rangeStart, string rangeEnd);
        DesignerGenerateResult GenerateDesigner(DesignerGenerateRequest request);
        /// <summary>
        /// Copies arrive as strings, leaving parsing and validation to the implementation.
        /// </summary>
        OperatorPatchResult ExecuteOperator(string operatorId, string copiesCyan, string copiesRed, string dtPath);
        OperatorPatchResult ResetActiveOperator(string operatorId, string dtPath);
    }
}
