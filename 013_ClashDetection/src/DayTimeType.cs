/// <summary>
/// Times of day with fixed values 0 to 4; eUnknown is 0, the default value.
/// </summary>
public enum DayTimeType
{
    eUnknown = 0,
    eMorning = 1,
    eDay = 2,
    eEvening = 3,
    eNight = 4
}
