/*
 * Lets operations return success or failure, optionally with a value, instead of throwing. Each
 * result wraps an OperationError that is null on success. Implicit conversions let a method return
 * a value, an error or true directly, and let callers test a result in an if. The error subclasses
 * differ in how Message is built: from a localized string, a fixed no-internet text, an HTTP
 * status, a joined list or an exception. Reading Error on success or Result on failure throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;

namespace TelbeZo.Core;

public readonly struct OperationResult
{
    private readonly OperationError? _Error;

    /// <summary>
    /// Success depends only on a null error, so default(OperationResult) is also a success, equal
    /// in effect to this instance.
    /// </summary>
    public static readonly OperationResult SuccessResult = new(null);

    public bool Success => _Error == null;
    public OperationError Error => _Error ?? throw new InvalidOperationException();

    public OperationResult(OperationError error)
    {
        _Error = error;
    }

    public static OperationResult<T> FromResult<T>(T value)
        => new OperationResult<T>(value);

    // implicit type transfer operators
    public static implicit operator OperationResult(OperationError error) => new(error);
    public static implicit operator bool(OperationResult opresult) => opresult.Success;

    /// <summary>
    /// Only true may be converted; false throws because a bare false carries no error to report.
    /// </summary>
    public static implicit operator OperationResult(bool success)
    {
        if (!success) throw new InvalidOperationException();
        return SuccessResult;
    }
}

public readonly struct OperationResult<T>
{
    /// <summary>
    /// Success and Error are delegated to this inner result, so default(OperationResult&lt;T&gt;)
    /// reads as a success with Result equal to default(T).
    /// </summary>
    private readonly OperationResult OpResult;
    private readonly T? _Result;

    public T Result
    {
        get
        {
            if (!Success)
                throw new InvalidOperationException();
            return _Result;
        }
    }
    public bool Success => OpResult.Success;
    public OperationError Error => OpResult.Error;

    public OperationResult(OperationError error)
    {
        _Result = default;
        OpResult = new OperationResult(error);
    }

    public OperationResult(T result)
    {
        _Result = result;
        OpResult = OperationResult.SuccessResult;
    }

    public OperationResult AsNonGeneric()
    {
        // Drops the value; a failure is passed on through the implicit OperationError conversion.
        if (!Success) return Error;
        return OperationResult.SuccessResult;
    }

    public OperationResult<T2> Cast<T2>()
    {
        if (!Success) return new OperationResult<T2>(Error);
        // Converts through object, so reference conversions and unboxing work, but a stored value
        // that is not a T2 throws InvalidCastException. A failure keeps its error and does no
        // cast.
        return new OperationResult<T2>((T2)(object)Result);
    }

    // implicit type transfer operators

    public static implicit operator OperationResult<T>(T value) => new(value);
    public static implicit operator OperationResult<T>(OperationError error) => new(error);
    public static implicit operator bool(OperationResult<T> opresult) => opresult.Success;
}

public readonly struct OperationResult<T, TErr>
    where TErr : OperationError
{
    private readonly TErr? _Error;
    private readonly T? _Result;

    public T Result
    {
        get
        {
            if (!Success)
                throw new InvalidOperationException();
            return _Result;
        }
    }
    public bool Success => _Error == null;
    public TErr Error => _Error ?? throw new InvalidOperationException();

    public OperationResult(TErr error)
    {
        _Result = default;
        _Error = error;
    }

    public OperationResult(T result)
    {
        _Error = null;
        _Result = result;
    }

    // implicit type transfer operators

    public static implicit operator OperationResult<T, TErr>(T value) => new(value);
    public static implicit operator OperationResult<T, TErr>(TErr error) => new(error);
    public static implicit operator bool(OperationResult<T, TErr> opresult) => opresult.Success;

    public static implicit operator OperationResult<T, TErr>(bool success)
    {
        if (!success) throw new InvalidOperationException();
        // True yields a success whose Result is default(T), which is null for reference types.
        return new(default(T)!);
    }
}

// I will try avoiding exceptions in this API if possible

// Here, I use "error" and "OperationError" as a world for any errors that can be a result of an operation
public abstract class OperationError
{
    // This value is to be stored to a log file or to the console
    public abstract string Message { get; }

    public override string ToString() => Message;
}

public class LocalizedOperationError : OperationError
{
    public readonly LocalizedString LocalizedMessage;
    private readonly object[]? Parameters;

    /// <summary>
    /// With no parameters the message is LocalizedMessage.ToString(); otherwise the parameters go
    /// to LocalizedMessage.With. The params constructor called with no extra arguments stores an
    /// empty array, not null, so it still takes the With path.
    /// </summary>
    public override string Message => Parameters == null ? LocalizedMessage.ToString() : LocalizedMessage.With(Parameters);

    public LocalizedOperationError(LocalizedString message)
    {
        LocalizedMessage = message;
    }

    public LocalizedOperationError(LocalizedString message, params object[] parameters) : this(message)
    {
        Parameters = parameters;
    }
}

public class NetworkConnectionOperationError : OperationError
{
    public override string Message => Localized.General.NoInternet.ToString();
}

public class HttpOperationError : OperationError
{
    public readonly HttpErrorCode ErrorCode;
    public readonly HttpStatusCode StatusCode;
    public readonly string? ErrorMessage;

    public override string Message => $"HTTP {ErrorCode}; Message: '{ErrorMessage}'; Status code: {StatusCode}";

    public HttpOperationError(int err, HttpStatusCode status, string? message = null)
    {
        // Any integer is accepted: the enum cast does no checking, so values outside HttpErrorCode
        // are kept as they are.
        ErrorCode = (HttpErrorCode)err;
        StatusCode = status;
        ErrorMessage = message;
    }
}

public class MultiOperationError : OperationError
{
    public readonly ImmutableArray<OperationError> Errors;

    public override string Message { get; }
    public MultiOperationError(ImmutableArray<OperationError> errors)
    {
        Errors = errors;
        // Built once at construction by joining the inner messages with "; ". Errors with messages
        // "A" and "B" give "A; B", and an empty list gives an empty message.
        Message = string.Join("; ", errors.Select(x => x.Message));
    }

    public MultiOperationError(IEnumerable<OperationError> errors) : this(errors.ToImmutableArray())
    {
    }
    public MultiOperationError(params OperationError[] errors) : this(errors.ToImmutableArray())
    {
    }
}

public class ExceptionOperationError : OperationError
{
    public readonly Exception Exception;
    /// <summary>
    /// Exception.ToString includes the exception type, message and stack trace, so this text is
    /// longer than Exception.Message.
    /// </summary>
    public override string Message => Exception.ToString();

    public ExceptionOperationError(Exception ex)
    {
        Exception = ex;
    }
}

// Represents errors in file operations
public readonly struct FileOperationError
{
    /// <summary>
    /// Pairs an error with the item and the specific stored file it concerns, so one MFile can
    /// carry a separate failure for each format.
    /// </summary>
    public readonly MFile File;
    public readonly MFileType Type;
    public readonly OperationError Error;

    public FileOperationError(MFile file, MFileType type, OperationError error)
    {
        File = file;
        Type = type;
        Error = error;
    }
}
