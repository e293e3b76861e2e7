/*
 * Defines a fingerprint device that captures probe and enrollment templates asynchronously and
 * matches one template against a candidate list by index.
 */
using System.Collections.Generic;
namespace Ponto.Kiosk.Fingerprint;
public interface IFingerprintReader:IDisposable
{
 string Name{get;} bool IsSimulated{get;}
 Task<byte[]> ReadAsync(CancellationToken ct);
 Task<byte[]> EnrollAsync(int fingerIndex,IProgress<string> progress,CancellationToken ct);
 int Identify(byte[] probe,IReadOnlyList<byte[]> candidates);
 int IdentifyEnrolled(byte[] enrolledTemplate,IReadOnlyList<byte[]> candidates);
}
