/*
 * Error reply whose Success is nullable, so an absent flag stays null, not false.
 */
namespace wsCaixa.Dto
{
    public class DojiError
    {
        public bool? Success { get; set; }
        public string Message { get; set; }
    }
}
