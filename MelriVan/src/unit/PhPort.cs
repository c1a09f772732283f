/*
 * Holds one port's serializable settings: an index, a name, input and mode numbers, three
 * five-point curves and a lighting object, plus a countdown. StartTimer begins a three-second
 * countdown. When it elapses, the handler clears IsTimeTicking, disposes the timer and sets
 * IsTimeEnd, which nothing in this class clears again.
 */
using System.Collections.Generic;
using System.Drawing;
using System;
using System.Timers;

namespace MelriVan.unit;
[Serializable]
public class PhPort
{
    /// <summary>
    /// NonSerialized keeps the live timer out of serialization, so a deserialized port has no
    /// running countdown.
    /// </summary>
    [NonSerialized] private System.Timers.Timer timer;
    public int Index { get; private set; }
    public string Name { get; set; }
    public int Input { get; set; }
    public int Mode { get; set; }
    public List<PointF> Points { get; set; }
    public List<PointF> SilentPoints { get; set; }
    public List<PointF> PerformancePoints { get; set; }
    public PhLight phLight { get; set; }
    public bool IsTimeTicking;
    public bool IsTimeEnd;

    public PhPort(int index)
    {
        Index = index;
        Name = "";
        Input = 0;
        Mode = 0;
        Points = new List<PointF>();
        SilentPoints = new List<PointF>();
        PerformancePoints = new List<PointF>();
        phLight = new PhLight();

        // Each curve spans x from 0 to 100. The three defaults differ only below x = 80; at x = 0,
        // for example, their y values are 20, 40 and 60.
        Points.Add(new PointF(0, 20));
        Points.Add(new PointF(50, 40));
        Points.Add(new PointF(70, 60));
        Points.Add(new PointF(80, 100));
        Points.Add(new PointF(100, 100));

        SilentPoints.Add(new PointF(0, 40));
        SilentPoints.Add(new PointF(50, 40));
        SilentPoints.Add(new PointF(70, 60));
        SilentPoints.Add(new PointF(80, 100));
        SilentPoints.Add(new PointF(100, 100));

        PerformancePoints.Add(new PointF(0, 60));
        PerformancePoints.Add(new PointF(50, 60));
        PerformancePoints.Add(new PointF(70, 80));
        PerformancePoints.Add(new PointF(80, 100));
        PerformancePoints.Add(new PointF(100, 100));
    }

    public void StartTimer()                // 定时自动恢复，开始
    {
        // Stopping first makes a repeat call restart the three-second countdown instead of leaving
        // an older timer running alongside.
        StopTimer(); // 先关闭已有的定时器

        // 3秒
        timer = new System.Timers.Timer();
        timer.Interval = 3000;
        timer.Elapsed += this.Timer_Elapsed;
        timer.Start();
        IsTimeTicking = true;
    }
    public void StopTimer()
    {
        IsTimeTicking = false;
        if (timer != null)
        {
            timer.Stop();
            timer.Dispose();
            timer = null;
        }
    }
    /// <summary>
    /// Without a synchronizing object this runs on a thread-pool thread, so the flags change
    /// independently of the caller's thread.
    /// </summary>
    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        IsTimeTicking = false;
        // 关闭定时器
        StopTimer();

        IsTimeEnd = true;
    }
    ~PhPort()
    {
        StopTimer();
    }
}
