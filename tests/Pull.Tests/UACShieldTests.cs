/*
 * Checks that IsAdmin is true just when the user is root, and that AddShieldToButton sets
 * FlatStyle.System only when not elevated, leaving Standard otherwise.
 */
using System;
using System.Windows.Forms;
using Pull.Classes;
using Xunit;

namespace Pull.Tests {
    public class UACShieldTests {
        [Fact]
        public void ShieldShowsOnlyWhenNotElevated() {
            // Mono maps the Administrator role to the root group.
            var isAdmin = UACShield.IsAdmin();
            Assert.Equal(Environment.UserName == "root", isAdmin);

            using(var button = new Button()) {
                UACShield.AddShieldToButton(button);
                Assert.Equal(isAdmin ? FlatStyle.Standard : FlatStyle.System, button.FlatStyle);
            }
        }
    }
}
