/*
 * Sets a private field to the string "hi" on construction.
 */
namespace SelviTo
{
    class template
    {
        private string _field;

        public template()
        {
            this._field = "hi";
        }

        public void doSomething(string whatever)
        {

        }

    }
}
