/*
 * Gives static create, read, update and delete access to scale records through Entity Framework
 * Core. Configure must run first; until then every operation throws InvalidOperationException.
 * Each operation creates its own context, runs one query or one SaveChangesAsync, and disposes it,
 * so no tracked state survives between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AlreLix.Ef;
using AlreLix.Models;

namespace WelvoLia.Api
{
    internal static class ScaleRepository
    {
        /// <summary>
        /// Static and shared; a later Configure call only affects contexts created after it.
        /// </summary>
        private static Func<AgentDbContext> _dbContextFactory;

        public static void Configure(Func<AgentDbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        }

        private static AgentDbContext CreateDbContext()
        {
            // A missing factory and a factory returning null both end in the same exception.
            AgentDbContext db = _dbContextFactory?.Invoke();
            if (db == null)
            {
                throw new InvalidOperationException("ScaleRepository has not been configured.");
            }

            return db;
        }

        public static async Task<List<ScaleEntity>> GetScalesAsync()
        {
            using (AgentDbContext db = CreateDbContext())
            {
                // Sorted by ScaleId ascending; an empty table gives an empty list.
                return await db.Scales
                    .AsNoTracking()
                    .OrderBy(s => s.ScaleId)
                    .ToListAsync()
                    .ConfigureAwait(false);
            }
        }

        public static async Task<bool> ScaleIdExistsAsync(int scaleId)
        {
            using (AgentDbContext db = CreateDbContext())
            {
                return await db.Scales
                    .AsNoTracking()
                    .AnyAsync(s => s.ScaleId == scaleId)
                    .ConfigureAwait(false);
            }
        }

        public static async Task CreateScaleAsync(ScaleEntity scale)
        {
            if (scale == null)
            {
                throw new ArgumentNullException(nameof(scale));
            }

            using (AgentDbContext db = CreateDbContext())
            {
                // ScaleIdExistsAsync runs in a separate context, so checking it first does not
                // stop another writer from inserting the same ScaleId in between.
                db.Scales.Add(scale);
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
        }

        public static async Task<ScaleEntity> GetScaleByScaleIdAsync(int scaleId)
        {
            using (AgentDbContext db = CreateDbContext())
            {
                // Returns null when no scale has that ScaleId.
                return await db.Scales
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.ScaleId == scaleId)
                    .ConfigureAwait(false);
            }
        }

        public static async Task UpdateScaleAsync(ScaleEntity scale)
        {
            if (scale == null)
            {
                throw new ArgumentNullException(nameof(scale));
            }

            using (AgentDbContext db = CreateDbContext())
            {
                // Update marks every property modified, so all columns are written. If no row
                // matches the key, SaveChangesAsync throws DbUpdateConcurrencyException.
                db.Scales.Update(scale);
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
        }

        public static async Task DeleteScaleAsync(ScaleEntity scale)
        {
            if (scale == null)
            {
                throw new ArgumentNullException(nameof(scale));
            }

            using (AgentDbContext db = CreateDbContext())
            {
                // Attach makes an entity from a no-tracking read tracked as Unchanged in this new
                // context, so that Remove can mark it Deleted.
                db.Scales.Attach(scale);
                db.Scales.Remove(scale);
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
        }
    }
}
