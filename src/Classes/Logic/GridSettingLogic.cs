/*
 * Stores each user's grid column layout (position, visibility flag and width) as one setting row
 * per grid type and column name. Every public method opens its own VCEntities context and finds
 * the user by UserOpenId. The save methods share GetServerGrid, which finds or creates the setting
 * row, then set one field and save. GetColumnsSetting reads back every row for one grid type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualCronWebClient.Classes.Objects;
using VisualCronWebClient.Data;

namespace VisualCronWebClient.Classes.Logic
{
    public static class GridSettingLogic
    {
        public static void SaveColumnOrder(VCUserProfile profile, int gridType, string columnName, int columnIndex)
        {
            using (var profiles = new VCEntities())
            {
                var user = profiles.UserProfile.FirstOrDefault(p => p.UserOpenId == profile.UserOpenId);
                // With no matching user nothing changes, yet SaveChanges still runs and writes
                // nothing.
                if (user != null)
                {
                    var setting = GetServerGrid(gridType, columnName, user, profiles);
                    setting.Index = columnIndex;
                }
                profiles.SaveChanges();
            }
        }

        public static void SaveColumnVisibility(VCUserProfile profile, int gridType, string columnName, bool columnHide)
        {
            using (var profiles = new VCEntities())
            {
                var user = profiles.UserProfile.FirstOrDefault(p => p.UserOpenId == profile.UserOpenId);
                if (user != null)
                {
                    var setting = GetServerGrid(gridType, columnName, user, profiles);
                    // The flag passed in as columnHide is stored in Visibility unchanged.
                    setting.Visibility = columnHide;
                }
                profiles.SaveChanges();
            }
        }

        public static void SaveColumnWidth(VCUserProfile profile, int gridType, string columnName, int columnWidth)
        {
            using (var profiles = new VCEntities())
            {
                var user = profiles.UserProfile.FirstOrDefault(p => p.UserOpenId == profile.UserOpenId);
                if (user != null)
                {
                    var setting = GetServerGrid(gridType, columnName, user, profiles);
                    setting.Width = columnWidth;
                }
                profiles.SaveChanges();
            }
        }

        public static IEnumerable<Data.Entity.ServerGridSetting> GetColumnsSetting(VCUserProfile profile, int gridType)
        {
            using (var profiles = new VCEntities())
            {
                var user = profiles.UserProfile.FirstOrDefault(u => u.UserOpenId == profile.UserOpenId);
                // ToList loads the rows while the context is still open, before the using block
                // disposes it. Callers get null, not an empty list, when no user matches.
                return user == null ? null : user.ServerGridSetting.Where(g => g.GridType == gridType).ToList();
            }
        }

        /// <summary>
        /// Returns the first row matching both grid type and column name. If none exists, it adds
        /// one with default values, saves it straight away and looks it up again, so the caller
        /// always gets a row to update.
        /// </summary>
        private static Data.Entity.ServerGridSetting GetServerGrid(int gridType, string columnName, Data.Entity.UserProfile user, VCEntities profiles)
        {
            var item = user.ServerGridSetting.FirstOrDefault(g => g.GridType == gridType && g.Name == columnName);
            if (item == null)
            {
                user.ServerGridSetting.Add(new Data.Entity.ServerGridSetting
                {
                    GridType = gridType,
                    Name = columnName
                });

                // This early save writes the new row by itself. The caller's later SaveChanges
                // then writes only the changed field.
                profiles.SaveChanges();
                item = user.ServerGridSetting.FirstOrDefault(g => g.GridType == gridType && g.Name == columnName);
            }
            return item;
        }
    }
}
