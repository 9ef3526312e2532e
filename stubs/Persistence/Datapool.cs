// Stand-in for the modelling framework's database connection pool (not available here): keeps
// idle database connections of one mapper for reuse.
using System;
using System.Collections.Generic;
using Eco.Persistence.Connection;

namespace Eco.Persistence.Datapool
{
    public class DatabasePool : IDisposable
    {
        private readonly Func<IDatabase> _factory;
        private readonly Stack<IDatabase> _idle = new Stack<IDatabase>();
        private readonly int _maxIdle;

        public DatabasePool(Func<IDatabase> factory, int maxIdle)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _maxIdle = Math.Max(0, maxIdle);
        }

        /// <summary>An idle connection, or a new one.</summary>
        public IDatabase Get()
        {
            lock (_idle)
            {
                if (_idle.Count > 0) return _idle.Pop();
            }
            return _factory();
        }

        /// <summary>Takes a connection back: an open transaction is rolled back, the connection closed.</summary>
        public void Return(IDatabase database)
        {
            if (database == null) return;
            if (database.InTransaction) database.RollBack();
            database.Close();
            lock (_idle)
            {
                if (_idle.Count < _maxIdle)
                {
                    _idle.Push(database);
                    return;
                }
            }
            database.Dispose();
        }

        public void Dispose()
        {
            lock (_idle)
            {
                while (_idle.Count > 0) _idle.Pop().Dispose();
            }
        }
    }
}
