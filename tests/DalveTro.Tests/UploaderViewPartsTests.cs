using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Xaml.Interactivity;
using DalveTro.Behaviors;
using DalveTro.Converters;
using DalveTro.Models;

namespace DalveTro.Tests;

/// <summary>The converters and behaviours of UploaderView.axaml.</summary>
public class UploaderViewPartsTests
{
    private static object? Convert(Avalonia.Data.Converters.IValueConverter converter, object? value, object? parameter = null) =>
        converter.Convert(value, typeof(object), parameter, CultureInfo.InvariantCulture);

    [Fact]
    public void JobStatusConverters()
    {
        foreach (var status in Enum.GetValues<JobStatus>())
        {
            Assert.Equal(status == JobStatus.Completed, Convert(new JobStatusCompletedToBoolConverter(), status));
            Assert.Equal(status == JobStatus.New, Convert(new JobStatusIsNewToBoolConverter(), status));
        }

        Assert.Equal(false, Convert(new JobStatusCompletedToBoolConverter(), null));
        Assert.Equal(false, Convert(new JobStatusIsNewToBoolConverter(), null));
    }

    [Fact]
    public void ControlStatusConverters()
    {
        var icon = new ControlStatusToIconConverter();
        Assert.Equal("fas fa-play", Convert(icon, ControlStatus.Start));
        Assert.Equal("fas fa-pause", Convert(icon, ControlStatus.Stop));
        Assert.Equal("fas fa-rotate-right", Convert(icon, ControlStatus.Resume));

        var color = new ControlStatusToColorConverter();
        var brushes = Enum.GetValues<ControlStatus>().Select(s => Assert.IsAssignableFrom<ISolidColorBrush>(Convert(color, s)).Color).ToList();
        Assert.Equal(3, brushes.Distinct().Count());
    }

    [Fact]
    public void GreaterThanConverter()
    {
        var converter = new GreaterThanConverter();
        Assert.Equal(true, Convert(converter, 1200.5, "1110"));
        Assert.Equal(false, Convert(converter, 1110.0, "1110"));
        Assert.Equal(false, Convert(converter, 800, 1110));
        Assert.Equal(true, Convert(converter, 5, 4.5));
        Assert.Equal(false, Convert(converter, null, "1"));
        Assert.Equal(false, Convert(converter, 5.0, "wide"));
    }

    [AvaloniaFact]
    public void BehavioursFollowTheBoundJob()
    {
        var job = UploadJob.CreateNew();
        job.UploadType = UploadType.LowRes;
        job.JobStatus = JobStatus.Queued;

        var badge = new Label { Classes = { "Badge", "Small", "Light" } };
        var bar = new ProgressBar();
        var panel = new StackPanel { DataContext = job, Children = { badge, bar } };
        var typeBehavior = new UploadTypeClassBehavior();
        // A behaviour has no DataContext of its own: in XAML its bindings read the one of the control
        // it sits on (the XAML compiler passes that control as the anchor). Here that is spelled out.
        typeBehavior.Bind(UploadTypeClassBehavior.UploadTypeProperty, new Binding("DataContext.UploadType") { Source = badge });
        Interaction.GetBehaviors(badge).Add(typeBehavior);
        var statusBehavior = new JobStatusClassBehavior();
        statusBehavior.Bind(JobStatusClassBehavior.JobStatusProperty, new Binding("DataContext.JobStatus") { Source = bar });
        Interaction.GetBehaviors(bar).Add(statusBehavior);

        var window = new Window { Content = panel };
        window.Show();

        Assert.Contains("Primary", badge.Classes);
        Assert.Contains("Badge", badge.Classes);
        Assert.Contains("Tertiary", bar.Classes);

        job.UploadType = UploadType.HiRes;
        job.JobStatus = JobStatus.Completed;
        Assert.Contains("Success", badge.Classes);
        Assert.DoesNotContain("Primary", badge.Classes);
        Assert.Contains("Light", badge.Classes);
        Assert.Contains("Success", bar.Classes);
        Assert.DoesNotContain("Tertiary", bar.Classes);

        job.JobStatus = JobStatus.Started;
        Assert.DoesNotContain("Success", bar.Classes);
        job.JobStatus = JobStatus.Failed;
        Assert.Contains("Danger", bar.Classes);
        window.Close();
    }
}
