/*
 * Lays out a row of customer icons and hands stamping to an EORCustomerStamp. On success, icons
 * after the already-stamped ones are stamped, one for each of numToStamp; on failure, stamped
 * icons are marked lost, counting back from the last stamped one. When nothing is to be stamped,
 * the done callback fires after two seconds through a coroutine, or at once if the component
 * cannot run one.
 */
using System.Collections;
using UnityEngine;

public class EORCustomerGroup : MonoBehaviour
{
    public EORCustomer[] customers;

    public void StampGroup(int numCustomers, int numStamped, int numToStamp, EORCustomerStamp stamp, bool success, EORCustomerStamp.OnDoneStamping doneCallback, EORCustomerStamp.OnStamp stampCallback)
    {
		// All counts are clamped to the number of icons before use.
		numStamped = Mathf.Min(numStamped, customers.Length);
		numToStamp = Mathf.Min(numToStamp, customers.Length);
		numCustomers = Mathf.Min(numCustomers, customers.Length);
		bool noStamps = numToStamp == 0;

        // An inactive group returns without setting up icons or calling doneCallback.
        if(!gameObject.activeInHierarchy)
        {
            return;
        }

        if (success)
        {
            for (int i = 0; i < customers.Length; i++)
            {
                if (i < numCustomers)
                {
					if(i < numStamped)
					{
						customers[i].Setup(EORCustomer.InitialState.STAMPED);
                        // Moves stamped icons to the start of the sibling list, so the UI draws
                        // them beneath the others.
                        customers[i].transform.SetAsFirstSibling();
					}
					else
					{
						customers[i].Setup(EORCustomer.InitialState.UNSTAMPED);
						if(numToStamp > 0)
						{
							stamp.Stamp (customers [i], true, doneCallback, stampCallback);
							numToStamp--;
						}
					}
                }
                else
                {
                    customers[i].Setup(EORCustomer.InitialState.NONE);
                }
            }
        }
        else
        {
            for (int i = 0; i < customers.Length; i++)
            {
				if (i < numCustomers)
				{
					if (i < numStamped)
					{
						customers [i].Setup (EORCustomer.InitialState.STAMPED);
                        customers[i].transform.SetAsFirstSibling();
                    }
					else
					{
						customers [i].Setup (EORCustomer.InitialState.UNSTAMPED);
					}
				}
				else 
				{
					customers [i].Setup (EORCustomer.InitialState.NONE);
				}
            }

			for(int i = 0; i < numToStamp; i++)
			{
				// With numStamped 5 and numToStamp 2, icons 4 and 3 are marked lost.
				stamp.Stamp(customers[numStamped - i - 1], false, doneCallback, stampCallback);
			}
        }

		if (noStamps) 
		{
			if (isActiveAndEnabled) {
				StartCoroutine (DoNoStamping(doneCallback));
			} else if (doneCallback != null) {
				doneCallback.Invoke ();
			}
		}
    }

    IEnumerator DoNoStamping(EORCustomerStamp.OnDoneStamping doneCallback)
    {
        yield return new WaitForSeconds(2);
        if (doneCallback != null)
        {
            doneCallback.Invoke();
        }
    }
}
