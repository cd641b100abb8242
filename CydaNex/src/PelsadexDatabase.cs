/*
 * Keeps one lazily created database object over a SQLite file in the local application data
 * folder, makes sure a Measurement table exists, and offers async read, save and delete helpers
 * for it. The connection is static and is only set in the private constructor, so every helper
 * works through the object returned by Instance. The count helpers load the full rows and count
 * them in memory.
 */
using SQLite;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CydaNex.Models;
using Environment = System.Environment;

namespace CydaNex
{
    public class PelsadexDatabase
    {
        private const string DbName = "PelsaDexSQLite.db3";
        private static SQLiteAsyncConnection databaseConnection;
        private static PelsadexDatabase _instance;

        public static PelsadexDatabase Instance
        {
            get
            {
                // The first read builds the object and creates the table; later reads return that
                // same object.
                if (_instance == null)
                {
                    _instance = new PelsadexDatabase();
                }
                return _instance;
            }
        }

        private static string DbPath
        {
            get
            {
                    string dbFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                    return Path.Combine(dbFolder, DbName);
            }
        }
        
        private PelsadexDatabase()
        {
            // The second argument tells sqlite-net to store DateTime values as ticks.
            databaseConnection = new SQLiteAsyncConnection(DbPath, true);
            // Wait blocks until the table exists, so the first read of Instance blocks until then.
            databaseConnection.CreateTableAsync<Measurement>().Wait();
        }

        // GET
        public Task<List<Measurement>> GetAllMeasurementsAsync()
        {
            return databaseConnection.Table<Measurement>().ToListAsync();
        }
        public Task<List<Measurement>> GetSurveyMeasurementsAsync(int id)
        {
            return databaseConnection.Table<Measurement>().Where(item => item.SurveyId == id).ToListAsync();
        }
        /// <summary>
        /// Returns the number of loaded rows; an empty table gives 0.
        /// </summary>
        public async Task<int> GetCount()
        {
            var result = await GetAllMeasurementsAsync();
            return result.Count;
        }
        public async Task<int> GetSurveyMeasurementsCount(int id)
        {
            var result = await GetSurveyMeasurementsAsync(id);
            return result.Count;
        }

       
        public Task<Measurement> GetMeasurementAsync(int id)
        {
            return databaseConnection.Table<Measurement>().Where(i => i.ID == id).FirstOrDefaultAsync();
        }


        // ADD / REPLACE
        public Task<int> SaveMeasurementAsync(Measurement item)
        {
            // An ID of 0 means the row is not stored yet, so it is inserted; any other ID updates
            // the matching row. The result is the number of rows affected.
            if (item.ID == 0)
            {
                return databaseConnection.InsertAsync(item);
            }
            else
            {
                return databaseConnection.UpdateAsync(item);
            }
        }


        // DELETE
        public Task<int> DeleteMeasurementAsync(Measurement item)
        {
            return databaseConnection.DeleteAsync(item);
        }
        public async Task<int> DeleteMeasurementWithIdAsync(int id)
        {
            var item = await GetMeasurementAsync(id);
            // No row with this id deletes nothing.
            return item == null ? 0 : await databaseConnection.DeleteAsync(item);
        }
        public async Task<int> DeleteMeasurementsFromSurveyAsync(int id)
        {
            var items = await GetSurveyMeasurementsAsync(id);
            var cont = 0;
            // Rows are deleted one at a time and the affected counts are summed; three rows in
            // survey 5 return 3.
            for (int i = 0; i < items.Count; i++)
            {
                cont += await DeleteMeasurementAsync(items[i]);
            }
            return cont;
        }
        public Task<int> DeleteAllItemsAsync()
        {
            // Removes every row but keeps the table.
            return databaseConnection.DeleteAllAsync<Measurement>();
        }
    }
}
