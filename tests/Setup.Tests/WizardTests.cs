/*
 * Drives Wizard with recording pages and a product that records lifecycle actions. Page logs its
 * move and enter callbacks into Calls, and its AllowMove flag lets a test veto Next or Back. Each
 * test adds pages, moves with Next and Back, and checks CurrentStep, StepHistory, CanNext and
 * CanBack, and the titles collected from StepChanged.
 */
using System.Collections.Generic;
using _Talteto.Setup.Core;
using Xunit;

namespace Setup.Tests
{
    public class WizardTests
    {
        private class Page : IWizardPage
        {
            public Page(string name, PageType type = PageType.None)
            {
                Title = name;
                WizardPageType = type;
            }

            /// <summary>
            /// Returned by both OnMoveNext and OnMoveBack; setting it to false vetoes the move in
            /// either direction.
            /// </summary>
            public bool AllowMove = true;
            public List<string> Calls = new List<string>();
            public bool OnMoveBack() { Calls.Add("MoveBack"); return AllowMove; }
            public bool OnMoveNext() { Calls.Add("MoveNext"); return AllowMove; }
            public bool OnEntering() { Calls.Add("Entering"); return true; }
            public bool CanClose() => true;
            public bool OnCancel() => true;
            public bool OnFinish() => true;
            public bool OnEntered() { Calls.Add("Entered"); return true; }
            public bool OnPageLoaded() { Calls.Add("PageLoaded"); return true; }
            public string ProductBaseName { set { } }
            public string ProductName { set { } }
            /// <summary>
            /// The only product property with a getter, so a test can see that the wizard passed
            /// the product's full name to the page.
            /// </summary>
            public string ProductFullName { get; set; }
            public string ProductVersion { set { } }
            public string Title { get; }
            public string Description => "";
            public Wizard Wizard { set { } }
            public PageType WizardPageType { get; }
            public bool IsPageComplete => true;
        }

        private class Product : IProductInformation
        {
            public List<string> Actions = new List<string>();
            public string ProductBaseName => "Base";
            public string ProductName => "Name";
            public string ProductFullName => "Full";
            public string Company => "Company";
            public string Version => "1.0";
            public string MSIFile => "";
            public void LifecycleAction(string type, object argument, Wizard wizard) { Actions.Add(type); }
        }

        private readonly Wizard mWizard = new Wizard(new Product());
        private readonly List<string> mShown = new List<string>();

        public WizardTests()
        {
            // Records every page shown, in order, including transitional ones.
            mWizard.StepChanged += (sender, e) => mShown.Add(e.CurrentPage.Title);
        }

        private Page[] Add(params Page[] pages)
        {
            foreach (var page in pages)
            {
                mWizard.AddStep(page);
            }
            return pages;
        }

        [Fact]
        public void NextAndBackWalkThePagesAndPassOverTransitionalOnes()
        {
            var pages = Add(new Page("Welcome"), new Page("Check", PageType.Transitionary), new Page("Ready"));

            // Three Next calls show Welcome, Check and Ready in turn, and Ready receives Entering,
            // Entered and PageLoaded in that order. Back from Ready goes straight to Welcome,
            // passing over Check.
            mWizard.Next();
            mWizard.Next();
            mWizard.Next();
            Assert.Same(pages[2], mWizard.CurrentStep);
            Assert.Equal("Full", pages[0].ProductFullName);
            Assert.Equal(new[] { "Entering", "Entered", "PageLoaded" }, pages[2].Calls);

            Assert.True(mWizard.CanBack());
            mWizard.Back();
            Assert.Same(pages[0], mWizard.CurrentStep);
            Assert.Equal(new[] { "Welcome", "Check", "Ready", "Welcome" }, mShown);

            // A page added twice is left from the place the wizard stands on, also after Back.
            var twice = new Wizard(new Product());
            var again = new Page("Again");
            foreach (var page in new[] { again, new Page("Between"), again, new Page("Last") })
            {
                twice.AddStep(page);
            }
            // Next shows Again, Between, Again and Last. After a Back, the following Next must
            // give Last again, not Between, which follows the first Again.
            twice.Next();
            twice.Next();
            twice.Next();
            twice.Next();
            Assert.Equal("Last", twice.CurrentStep.Title);
            twice.Back();
            twice.Next();
            Assert.Equal("Last", twice.CurrentStep.Title);
        }

        [Fact]
        public void AddStepInsertsAfterTheCurrentPageInCallOrderAndClearPendingStepsDropsTheRest()
        {
            var first = Add(new Page("Welcome"), new Page("Old"))[0];
            // The first Next shows Welcome. A and B, added while Welcome is current, follow it in
            // the order given and nothing follows B. The lifecycle action is passed on to the
            // product.
            mWizard.Next();

            mWizard.LifecycleAction("ModeSelected", null);
            Add(new Page("A"), new Page("B"));
            Assert.Equal(new[] { "ModeSelected" }, ((Product)mWizard.ProductInformation).Actions);
            mWizard.Next();
            mWizard.Next();
            Assert.Equal(new[] { "Welcome", "A", "B" }, mShown);
            Assert.False(mWizard.CanNext());

            mWizard.Back();
            mWizard.Back();
            Assert.Same(first, mWizard.CurrentStep);
            // Back twice returns to Welcome, and clearing there removes the pages ahead of it.
            mWizard.ClearPendingSteps();
            Assert.False(mWizard.CanNext());

            // A pending page that also stands before the current one is dropped only behind it.
            var clear = new Wizard(new Product());
            var shared = new Page("Shared");
            clear.AddStep(shared);
            clear.AddStep(new Page("Current"));
            clear.AddStep(shared);
            // Standing on Current, Shared appears both behind and ahead. Clearing drops only the
            // copy ahead, so Back to Shared stays possible.
            clear.Next();
            clear.Next();
            clear.ClearPendingSteps();
            Assert.False(clear.CanNext());
            Assert.True(clear.CanBack());
        }

        [Fact]
        public void NoBackFromOrToAnInstallOrRemovePage()
        {
            Add(new Page("Ready"), new Page("Install", PageType.Install), new Page("Finish"));
            // Standing on Ready the next page is Install. On Install and then on Finish, Back is
            // refused, and calling Back on Finish leaves it in place.
            mWizard.Next();
            Assert.True(mWizard.IsNextInstallPage());
            mWizard.Next();
            Assert.False(mWizard.CanBack());
            mWizard.Next();
            Assert.False(mWizard.CanBack());
            mWizard.Back();
            Assert.Equal("Finish", mWizard.CurrentStep.Title);

            var removal = new Wizard(new Product());
            // The same look-ahead check for a Remove page.
            removal.AddStep(new Page("Ready"));
            removal.AddStep(new Page("Remove", PageType.Remove));
            removal.Next();
            Assert.True(removal.IsNextRemovePage());
        }

        [Fact]
        public void AVetoedMoveKeepsTheCurrentPage()
        {
            var pages = Add(new Page("One"), new Page("Two"));
            mWizard.Next();
            // One's veto keeps it current. Once on Two, a vetoed Back keeps Two and adds nothing
            // to StepHistory.
            pages[0].AllowMove = false;
            mWizard.Next();
            Assert.Same(pages[0], mWizard.CurrentStep);

            pages[0].AllowMove = true;
            mWizard.Next();
            pages[1].AllowMove = false;
            mWizard.Back();
            Assert.Same(pages[1], mWizard.CurrentStep);
            Assert.DoesNotContain(pages[1], mWizard.StepHistory);
        }
    }
}
