/// <summary>
/// Once runs a scheduled action a single time; Repeated runs it every Delay seconds.
/// </summary>
public enum ScheduleRecordType
{
    Once,
    Repeated
}
