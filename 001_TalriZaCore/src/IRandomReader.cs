/*
 * Declares a disposable reader that fills a buffer from an absolute offset.
 */
namespace TalriZa.Core;

public interface IRandomReader : IDisposable
{
    void Read(long offset, Span<byte> buffer);
}
