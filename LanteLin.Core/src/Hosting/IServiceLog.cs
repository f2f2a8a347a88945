using System;

namespace LanteLin.Core.Hosting;

/// <summary>Diagnostic log of the service: info, warning and error lines.</summary>
public interface IServiceLog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}
