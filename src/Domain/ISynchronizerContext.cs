/*
 * The common base for the context interfaces: disposable, with a SaveChanges method that returns
 * an int.
 */
using System;

namespace synchronizer.Domain
{
    public interface ISynchronizerContext : IDisposable
    {
        int SaveChanges();
    }
}
