/*
 * Carries a context's failure message with the underlying exception inside.
 */
using System;

namespace com.prilaria.ObjectContexts {
  public class ObjectContextException : Exception {
    public ObjectContextException(String message, Exception innerException)
      : base(message, innerException) {
    }
  }
}
