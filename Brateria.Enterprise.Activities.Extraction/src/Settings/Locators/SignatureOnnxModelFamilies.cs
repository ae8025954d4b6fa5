/*
 * Names the two signature-detection model families, each with display text given through
 * DescriptionAttribute.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

public enum SignatureOnnxModelFamilies
{
    [Description("YOLO (single signature class)")]
    Yolo,

    [Description("Conditional-DETR (Tech4Humans)")]
    ConditionalDetr
}
