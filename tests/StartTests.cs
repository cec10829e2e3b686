/*
 * Checks that the program's start, given the seeded workstation and user, logs in and fills the
 * session, and that it returns a message naming a workstation or user that the seed lacks.
 */
using RT2_5.Models;
using System.Linq;
using Xunit;

namespace RT_WebModule.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_LogsInAndSetsTheSessionUp()
        {
            GlobalPM session = TestDb.LogIn();
            Assert.True(session.IsLoggedIn);
            // FRONT1 has InvGroupId 1, which is 'Main Store', the first group inserted after
            // identities restart.
            Assert.Equal("Main Store", session.InvGroupName);
            Assert.Equal(7, session.CompanySettings.CompanyCode);
            // Employee 1 (admin) is linked to permission 1, 'Web Orders'.
            Assert.True(session.EmployeeHasPermission("Web Orders"));
            Assert.Contains(typeof(Workstation), session.PersistenceManager.DefaultSaveOptions.PersistenceOrder);
            // The seed holds exactly one cart credential row, for group 1.
            Assert.Equal("store-1", GlobalWM.Instance.CartCreds.Single().StoreKey);
        }

        [Fact]
        public void Start_EndsForAWorkstationOrUserThatIsNotThere()
        {
            TestDb.LogIn();
            // Start returns a message on failure and null on success.
            Assert.Equal("The workstation 'NOWHERE' is not set up.", Program.Start("NOWHERE", "admin"));
            Assert.Equal("The user 'nobody' is not set up.", Program.Start("FRONT1", "nobody"));
        }
    }
}
