using System.Collections.Generic;
using System.Drawing;
using System;
using System.Timers;

namespace MelriVan.unit;
[Serializable]
public class PhPort
{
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
        
        PointF pointF1 = new PointF(0, 20);
        PointF pointF2 = new PointF(50, 40);
        PointF pointF3 = new PointF(70, 60);
        PointF pointF4 = new PointF(80, 100);
        PointF pointF5 = new PointF(100, 100);

        Points.Add(pointF1);
        Points.Add(pointF2);
        Points.Add(pointF3);
        Points.Add(pointF4);
        Points.Add(pointF5);

        PointF pointF6 = new PointF(0, 40);
        PointF pointF7 = new PointF(50, 40);
        PointF pointF8 = new PointF(70, 60);
        PointF pointF9 = new PointF(80, 100);
        PointF pointF10 = new PointF(100, 100);

        SilentPoints.Add(pointF6);
        SilentPoints.Add(pointF7);
        SilentPoints.Add(pointF8);
        SilentPoints.Add(pointF9);
        SilentPoints.Add(pointF10);
        
        PointF pointF11 = new PointF(0, 60);
        PointF pointF12 = new PointF(50, 60);
        PointF pointF13 = new PointF(70, 80);
        PointF pointF14 = new PointF(80, 100);
        PointF pointF15 = new PointF(100, 100);

        PerformancePoints.Add(pointF11);
        PerformancePoints.Add(pointF12);
        PerformancePoints.Add(pointF13);
        PerformancePoints.Add(pointF14);
        PerformancePoints.Add(pointF15);
    }

    public void StartTimer()                // 定时自动恢复，开始
    {
        StopTimer(); // 先关闭已有的定时器

        // 3秒
        timer = new System.Timers.Timer();
        timer.Interval = 3000;
        timer.Elapsed += this.Timer_Elapsed;
        timer?.Start();
        IsTimeTicking = true;
    }
    public void StopTimer()
    {
        IsTimeTicking = false;
        if (timer != null)
        {
            timer?.Stop();
            timer?.Dispose();
            timer = null;
        }
    }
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
