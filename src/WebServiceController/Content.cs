/*
 * Plain holder with public fields for a status code, a message and a result string.
 */
namespace WebServiceController
{
public class Content
{
    public int statusCode;
    public string message;
    public string result;
}
}
