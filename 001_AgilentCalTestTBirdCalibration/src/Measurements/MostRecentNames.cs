namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    /// Indexes into ResultsMIDKeywords and ResultsEATKeywords.
    /// </summary>
    public enum MostRecentNames
    {
        CalQuiescentTemp,
        CircuitTemp,
        DeltaFromNominal
    }
}
