/*
 * An asynchronous check whose callback receives a nullable bool: true, false or null.
 */
using System;

public interface ICheckerIsVersionLast
{
    void Check(Action<bool?> callback);
}
