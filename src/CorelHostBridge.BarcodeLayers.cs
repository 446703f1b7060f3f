/*
 * Resets the document's BarCode layer and returns one BarcodeLayers value that pairs that layer
 * with six named groups, each starting with an empty item list, for the four barcode sides and two
 * flags.
 */
using System;
using System.Collections.Generic;

namespace Mirevik.Corel.PanelLauncher
{
    internal sealed partial class CorelHostBridge : IHostBridge
    {
        private BarcodeLayers PrepareBarcodeLayers(dynamic doc)
        {
            dynamic root = GetOrCreateLayer(doc, "BarCode");
            // A null layer ends preparation with an exception, so no groups are ever built without
            // a layer.
            if (root == null)
            {
                throw new InvalidOperationException("BARCODE_LAYER_CREATE_FAILED");
            }

            TrySetLayerUnlockedVisible(root);
            ClearLayer(root);

            return new BarcodeLayers
            {
                Root = root,
                BarCodeTop = CreateBarcodeGroup(root, "BarCode_Top"),
                BarCodeRight = CreateBarcodeGroup(root, "BarCode_Right"),
                BarCodeBottom = CreateBarcodeGroup(root, "BarCode_Bottom"),
                BarCodeLeft = CreateBarcodeGroup(root, "BarCode_Left"),
                FlagCyan = CreateBarcodeGroup(root, "Flag_Cyan"),
                FlagRed = CreateBarcodeGroup(root, "Flag_Red")
            };
        }

        /// <summary>
        /// Every group points at the same layer object and differs only by its name and its own new
        /// item list.
        /// </summary>
        private static BarcodeGroup CreateBarcodeGroup(object layer, string name)
        {
            return new BarcodeGroup
            {
                Layer = layer,
                Name = name,
                Items = new List<object>()
            };
        }
    }
}
