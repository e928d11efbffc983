using NetProbe.Core.Helpers;

namespace NetProbe.Tests;

public class CoreHelperTests
{
    [Fact]
    public void CircularBuffer_KeepsOldestFirstAfterWrap()
    {
        var buffer = new CircularBuffer<int>(3);
        foreach (var i in Enumerable.Range(1, 5)) buffer.Add(i);

        Assert.Equal(3, buffer.Count);
        // With capacity 3, adding 1 to 5 overwrites 1 and 2. GetAll still returns the oldest item
        // first.
        Assert.Equal([3, 4, 5], buffer.GetAll());
    }

    [Fact]
    public async Task ParallelWorker_StopsDispatchingAfterFirstErrorAndRethrowsIt()
    {
        var started = new List<int>();
        var run = ParallelWorker.RunAsync(Enumerable.Range(1, 20), 1, async (item, _) =>
        {
            started.Add(item);
            await Task.Delay(200); // lets the writer fill the channel first
            if (item == 1) throw new InvalidOperationException("boom");
        });

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => run.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("boom", ex.Message);
        // With one worker, item 1 fails before any other item starts, so it is the only item
        // recorded.
        Assert.Equal([1], started);
    }

    /// <summary>
    /// 1023 stays in B/s and 1024 becomes 1 KB/s, so units step at 1024, not 1000.
    /// </summary>
    [Theory]
    [InlineData(512, 512, "B/s")]
    [InlineData(1023, 1023, "B/s")]
    [InlineData(1024, 1, "KB/s")]
    [InlineData(1536, 1.5, "KB/s")]
    [InlineData(1_048_576, 1, "MB/s")]
    [InlineData(2_621_440, 2.5, "MB/s")]
    public void UnitConverter_StepsUnitsAt1024(double bytesPerSecond, double value, string unit)
    {
        Assert.Equal((value, unit), UnitConverter.FormatSpeed(bytesPerSecond));
    }
}
