/*
 * Recognition kinds, saved by RecognitionSettings as numbers: OCR 0, ICR 1.
 */
namespace Brateria.Enterprise.Activities.Recognition.Settings
{
    public enum RecognitionTypes
    {
        OCR,
        ICR,
    }
}
