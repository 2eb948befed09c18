/*
 * Adds an extension that clears an ImportLocalLocation's schedule: excluded days, weekdays, time.
 */
using static ralveto.src.ConstGlobal;

namespace vim {
  public static class ImportLocalLocationExtensions {

    public static void Unschedule( this ImportLocalLocation ill)
    {
      ill.days_exclude = null;
      ill.days_of_week = import_days_enum.none;
      ill.time_of_day = 0;
    }
  }
}
