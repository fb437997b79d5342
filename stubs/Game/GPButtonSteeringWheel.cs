// Stand-in for the game's GPButtonSteeringWheel: a boat's steering wheel.
public class GPButtonSteeringWheel : GoPointerButton
{
}
