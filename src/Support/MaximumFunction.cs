namespace Support
{
}
