/*
 * Evaluates time- and progress-based rule strings by registering time properties and the functions
 * time, clear and daily with the base Parser, then reading the evaluated stack as true when it is
 * nonzero. Each time property records how fine a time unit the rule depends on in time_ends, from
 * year down to minute. SecondToEnd uses those flags and the stack saved by the last Check(string)
 * to find how far into the future the rule keeps holding. It does this by temporarily redirecting
 * every time property from the real clock to a simulated time.
 */
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections;
using System.Collections.Generic;
using System;

public class ServerParser : Parser
{
    /// <summary>
    /// s2e_flag switches vnow to the simulated s2e_dt, and last_svals holds the parsed rule that
    /// SecondToEnd re-evaluates.
    /// </summary>
    private bool s2e_flag = false;
    private System.DateTime s2e_dt;
    private Stack<StackVal> last_svals;

    public ServerParser()
    {
        // Index 0 to 4 stands for year, month, day, hour and minute, and is set to true when the
        // rule reads that unit.
        time_ends = new bool[5];
        AddProp("now", PropNow);
        AddProp("day", PropDay);
        AddProp("week", PropWeek);
        AddProp("hour", PropHour);
        AddProp("min", PropMinute);
        AddProp("yearday", PropYearDay);
        AddFunc("time", FuncTime);
        AddFunc("clear", FuncClear);
        AddFunc("daily", FuncDaily);
    }

    bool[] time_ends;
    /// <summary>
    /// Reference point for every time value the rules compare, which are measured in minutes since
    /// this date.
    /// </summary>
    public static readonly System.DateTime c_dt = new System.DateTime(2010, 1, 1);

    float timespan_2010(System.DateTime dt)
    {
        return (float)(new System.TimeSpan(dt.Ticks - c_dt.Ticks)).TotalMinutes;
    }

    /// <summary>
    /// Mathf.RoundToInt rounds to the nearest integer, and an exact .5 goes to the even neighbour.
    /// </summary>
    private static int[] float2ints(float[] fvals)
    {
        int[] vals = new int[fvals.Length];
        for (int i = 0; i < fvals.Length; i++)
        {
            vals[i] = Mathf.RoundToInt(fvals[i]);
        }
        return vals;
    }

    /// <summary>
    /// The flags only accumulate across Check calls, so call this before parsing a new rule whose
    /// units should be tracked on their own.
    /// </summary>
    public void ResetTimeEnd()
    {
        System.Array.Clear(time_ends, 0, time_ends.Length);
    }

    /// <summary>
    /// Returns the latest time, reached in whole-unit steps from now, at which the last checked
    /// rule still holds. For example, take a rule that holds while the hour is below 12, checked at
    /// 10:15:42. Seconds are dropped to give 10:15. Hour steps move to 11:15 and stop at 12:15,
    /// then minute steps move to 11:59 and stop at 12:00, so the result is 11:59.
    /// </summary>
    public System.DateTime SecondToEnd()
    {
        // Ends as the finest unit flagged, because later indices are finer.
        int end_flag = -1;
        for (int i = 0; i < time_ends.Length; i++)
        {
            if (time_ends[i])
            {
                end_flag = i;
            }
        }

        // 無条件で動作も考える
        if (end_flag == -1)
        {
            // A rule that reads no time property gets c_dt as its result.
            return c_dt;
        }

        // 未来を計算するフラグ
        this.s2e_flag = true;

        // 秒をスルーした
        System.DateTime s2e_now = System.DateTime.Now;
        // Only whole seconds are removed, and milliseconds stay on the returned time.
        s2e_now = s2e_now.AddSeconds(-s2e_now.Second);

        // Coarser units the rule never read are skipped, and every unit from end_flag down to
        // minute is stepped.
        for (int i = 0; i < 5; i++)
        {
            // 不必要な時間は進めない
            if (!time_ends[i] && i < end_flag)
            {
                continue;
            }

            // 条件を満たさなくなるまで繰り返す
            while (true)
            {
                // Each candidate is one unit past the last time that passed, and the simulated
                // clock is read by the properties during Check.
                this.s2e_dt = s2e_now;
                switch (i)
                {
                    case 0:
                        this.s2e_dt = this.s2e_dt.AddYears(1);
                        break;
                    case 1:
                        this.s2e_dt = this.s2e_dt.AddMonths(1);
                        break;
                    case 2:
                        this.s2e_dt = this.s2e_dt.AddDays(1);
                        break;
                    case 3:
                        this.s2e_dt = this.s2e_dt.AddHours(1);
                        break;
                    case 4:
                        this.s2e_dt = this.s2e_dt.AddMinutes(1);
                        break;
                }
                // This needs last_svals from an earlier Check(string) call.
                if (this.Check(this.last_svals))
                {
                    s2e_now = this.s2e_dt;
                }
                else
                {
                    break;
                }
            }
        }

        this.s2e_flag = false;
        return s2e_now;
    }

    System.DateTime vnow
    {
        // Properties read this, so they see the simulated time only while SecondToEnd is running.
        get { return this.s2e_flag ? this.s2e_dt : System.DateTime.Now; }
    }

    public bool Check(string rule)
    {
        // The parsed stack is kept so that SecondToEnd can re-evaluate the same rule.
        this.last_svals = Parse(rule);
        return Check(this.last_svals);
    }

    bool Check(Stack<StackVal> vals)
    {
        float res = Calc(vals);
        return (res != 0f);
    }

    /// <summary>
    /// Stores today under the same "daily" key that FuncDaily reads, so FuncDaily returns 0 for the
    /// rest of the day.
    /// </summary>
    public static bool SaveDailyFlag(int no)
    {
        return ServerData.SaveFlag("daily" + no, System.DateTime.Now);
    }

    #region PROP_FUNC

    float PropNow()
    {
        time_ends[4] = true;
        return timespan_2010(vnow);
    }

    float PropDay()
    {
        time_ends[2] = true;
        return vnow.Day;
    }

    float PropWeek()
    {
        time_ends[2] = true;
        // DayOfWeek numbers Sunday as 0 through Saturday as 6.
        return (int)vnow.DayOfWeek;
    }

    float PropHour()
    {
        time_ends[3] = true;
        return vnow.Hour;
    }

    float PropMinute()
    {
        time_ends[4] = true;
        return vnow.Minute;
    }

    float PropYearDay()
    {
        time_ends[2] = true;
        return vnow.DayOfYear;
    }

    /// <summary>
    /// Builds a date from year, month, day, hour and minute, given in that order with trailing
    /// parts optional, and returns it in the same minutes-since-c_dt scale as now. Missing parts
    /// keep c_dt's values, so time(2012, 3) is 2012-03-01 00:00.
    /// </summary>
    float FuncTime(float[] ftimes)
    {
        int[] times = float2ints(ftimes);
        System.DateTime dt = c_dt;
        if (1 <= times.Length)
        {
            time_ends[0] = true;
            // Adding the difference to c_dt's own component sets that component to the requested
            // value.
            dt = dt.AddYears(times[0] - dt.Year);
        }
        if (2 <= times.Length)
        {
            time_ends[1] = true;
            dt = dt.AddMonths(times[1] - dt.Month);
        }
        if (3 <= times.Length)
        {
            time_ends[2] = true;
            dt = dt.AddDays(times[2] - dt.Day);
        }
        if (4 <= times.Length)
        {
            time_ends[3] = true;
            dt = dt.AddHours(times[3] - dt.Hour);
        }
        if (5 <= times.Length)
        {
            time_ends[4] = true;
            dt = dt.AddMinutes(times[4] - dt.Minute);
        }
        return timespan_2010(dt);
    }

    /// <summary>
    /// Returns 1 when the deepest level named by the arguments (group, category, adventure) is
    /// cleared, and returns 0 otherwise or when no arguments are given.
    /// </summary>
    static float FuncClear(float[] fnos)
    {
        int[] nos = float2ints(fnos);

        AdventureGroup ag = null;
        if (1 <= nos.Length) {
            // A negative group number selects the Server variants, and its category and adventure
            // then follow the same kind.
            if (nos[0] < 0) {
                ag = new ServerAdventureGroup(nos[0]);
            } else {
                ag = new AdventureGroup(nos[0]);
            }
        } else {
            return 0;
        }

        AdventureCategory ac = null;
        if (2 <= nos.Length) {
            if (ag is ServerAdventureGroup) {
                ac = new ServerAdventureCategory(ag as ServerAdventureGroup, nos[1]);
            } else {
                ac = new AdventureCategory(ag, nos[1]);
            }
        } else {
            return ag.Cleard ? 1 : 0;
        }

        Adventure adv = null;
        if (3 <= nos.Length) {
            if (ag is ServerAdventureGroup) {
                adv = new ServerAdventure(ac as ServerAdventureCategory, nos[2]);
            } else {
                adv = new Adventure(ac, nos[2]);
            }
            return adv.Cleard ? 1 : 0;
        } else {
            return ac.Cleard ? 1 : 0;
        }
    }

    /// <summary>
    /// Returns 1 when no "daily" flag exists for the number or the saved date falls on an earlier
    /// calendar day, and returns 0 on the same day or when no arguments are given.
    /// </summary>
    static float FuncDaily(float[] fnos)
    {
        int[] nos = float2ints(fnos);
        if (nos.Length == 0) return 0f;
        
        object o = ServerData.LoadFlag("daily" + nos[0]);
        System.DateTime last_dt;
        if (o == null)
        {
            return 1f;
        }
        else
        {
            last_dt = (System.DateTime)o;
        }
        System.DateTime now = System.DateTime.Now;
        // The time of day is left out, so only the calendar date is compared.
        string a = last_dt.Year + "/" + last_dt.Month + "/" + last_dt.Day;
        string b = now.Year + "/" + now.Month + "/" + now.Day;
        if (a == b)
        {
            return 0f;
        }
        return 1f;
    }

    #endregion PROP_FUNC
}
